using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace WKMapLoader
{
    // Shows the names of a map's own cards on a vending machine: a label above each card face,
    // visible only while the player points at that card.
    public class CardNames : MonoBehaviour
    {
        /// <summary>
        /// Every label this component made. Refresh destroys them all before building new ones, so
        /// calling it again never stacks labels.
        /// </summary>
        private readonly List<TextMeshPro> made = new List<TextMeshPro>();
        /// <summary>
        /// size is the distance to the nearest other card, or 0.4 when there is none. It sets the
        /// hit radius, the label box and the label's height above the card.
        /// </summary>
        private readonly List<(Transform pic, float size, TextMeshPro label)> cards =
            new List<(Transform pic, float size, TextMeshPro label)>();
        /// <summary>
        /// Set once Start's delay has passed. Until then Refresh does nothing.
        /// </summary>
        private bool started;

        // Only the one the player is pointing at is readable. A camera-centered ray
        // (crosshair) hits the cards' plane and picks the card nearest the hit point, and only
        // when the hit lies within half a card's size of its centre.
        private void LateUpdate()
        {
            Camera cam = Camera.main;
            TextMeshPro pointed = null;
            if (cam != null && cards.Count > 0)
            {
                Ray ray = new Ray(cam.transform.position, cam.transform.forward);
                Transform face = cards[0].pic; // all borrowed from the same wall
                // Plane.Raycast fails for a view parallel to the wall and gives a negative
                // distance behind the camera. Only hits in front and closer than 4 units count.
                if (new Plane(face.forward, face.position).Raycast(ray, out float dist) && dist > 0f && dist < 4f)
                {
                    Vector3 hit = ray.GetPoint(dist);
                    var (pic, size, label) = cards.OrderBy(c => (c.pic.position - hit).sqrMagnitude).First();
                    // For cards 0.4 apart the hit must land within 0.2 of the nearest centre, so a
                    // hit past the wall's edge picks no card.
                    if (Vector3.Distance(pic.position, hit) < size * 0.5f)
                        pointed = label;
                }
            }
            foreach (var (pic, size, label) in cards)
            {
                // A label destroyed along with its parent compares equal to null in Unity.
                if (label == null)
                    continue;
                // pointed is set only when a camera was found, so cam is never null inside this
                // branch.
                if (label == pointed)
                {
                    // always facing the player, even from the side
                    Vector3 toward = Vector3.Dot(cam.transform.position - pic.position, pic.forward) >= 0 ? pic.forward : -pic.forward;
                    // Text is drawn 0.36 of size above the centre and 0.05 out toward the player.
                    // TextMeshPro shows its text to a viewer looking along its forward axis, so
                    // the label's forward points away from the player.
                    label.transform.SetPositionAndRotation(
                        pic.position + pic.up * size * 0.36f + toward * 0.05f,
                        Quaternion.LookRotation(-toward, pic.up));
                }
                // SetActive is called only when the state changes, not every frame.
                if (label.gameObject.activeSelf != (label == pointed))
                    label.gameObject.SetActive(label == pointed);
            }
        }

        private IEnumerator Start()
        {
            // give the machine time to set up its buttons
            yield return new WaitForSeconds(0.5f);
            started = true;
            Refresh();
        }

        public void Refresh()
        {
            if (!started)
                return; // too early, the machine's buttons aren't set up yet
            foreach (TextMeshPro old in made)
            {
                if (old != null)
                    Object.Destroy(old.gameObject);
            }
            made.Clear();
            cards.Clear();
            ENV_VendingMachine machine = GetComponent<ENV_VendingMachine>();
            // The font is borrowed from any active text in the scene. When none has one, no labels
            // are made.
            TMP_FontAsset font = Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
                .FirstOrDefault(t => t != null && t.font != null && t.isActiveAndEnabled)?.font;
            if (machine == null || font == null)
                return;
            // Buttons without a sprite are left out, including from the spacing measure below.
            List<ENV_VendingMachine.VendingButton> buttons = machine.buttons.Where(b => b?.sprite != null).ToList();
            foreach (var button in buttons)
            {
                // only maps' own cards: the shop's built-in ones already name themselves
                if (!Stock.IsCustom(button.purchase))
                    continue;
                Transform pic = button.sprite.transform;
                // size the label to the nearest OTHER card so names can't overlap on tall card walls
                float size = buttons.Where(x => x != button).Select(x => Vector3.Distance(x.sprite.transform.position, pic.position))
                    .DefaultIfEmpty(0.4f).Min();
                // The label sits above the card face, under the same parent.
                var go = new GameObject("card_name");
                // The label is parented first and then placed in world space, so it moves with the
                // card's parent.
                go.transform.SetParent(pic.parent, false);
                go.transform.position = pic.position + pic.up * size * 0.36f;
                var txt = go.AddComponent<TextMeshPro>();
                txt.font = font;
                // A lone card gets size 0.4: a box 0.38 wide and 0.08 tall, raised 0.144.
                txt.rectTransform.sizeDelta = new Vector2(size * 0.95f, size * 0.2f);
                // Long names shrink to a font size of 0.2 instead of wrapping.
                txt.enableAutoSizing = true;
                txt.fontSizeMin = 0.2f;
                txt.fontSizeMax = 1.2f;
                txt.enableWordWrapping = false;
                txt.alignment = TextAlignmentOptions.Center;
                txt.color = Color.white;
                txt.outlineWidth = 0.25f;
                txt.outlineColor = Color.black;
                txt.text = Stock.NameOf(button.purchase);
                made.Add(txt);
                cards.Add((pic, size, txt));
                // Hidden until LateUpdate finds the card pointed at.
                go.SetActive(false);
            }
        }
    }
}
