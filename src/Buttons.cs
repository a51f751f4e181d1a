using UnityEngine;

namespace WKMapLoader
{
    // Shared pieces of the button mechanism: the layer the player interacts on, the button component, and the solid core that
    // keeps a button's mesh solid to walk against (Buttons.SolidCore).
    internal static class Buttons
    {
        public static void Make(GameObject go, ENT_Player player, int solidLayer)
        {
            // The object sits on the interact layer, so player clicks hit it; SolidCore puts the
            // walkable copy on solidLayer.
            go.layer = Plugin.InteractLayer(player, solidLayer);
            if (go.GetComponent<ObjectTagger>() == null) go.AddComponent<ObjectTagger>().AddTag("Button");
            // An existing CL_Button is reused, so calling this again only resets its cooldown.
            CL_Button button = go.GetComponent<CL_Button>() ?? go.AddComponent<CL_Button>();
            button.pressCooldown = 0.25f;
            SolidCore(go, solidLayer);
        }

        // A button whose collider is a MeshCollider gets a child named 'solid_core' on the solid layer, sharing that mesh and scaled down 4%,
        // so the button stays solid to walk against. Done once per button; other colliders are left as they are.
        public static void SolidCore(GameObject go, int solidLayer)
        {
            MeshCollider mc = go.GetComponent<MeshCollider>();
            if (mc == null || mc.sharedMesh == null || go.transform.Find("solid_core") != null) return;   // already split
            var core = new GameObject("solid_core") { layer = solidLayer };
            core.transform.SetParent(go.transform, false);
            // Shrinking the core by 4% keeps its surface just inside the button's own collider, so
            // interaction rays still hit the outer collider first.
            core.transform.localScale = Vector3.one * 0.96f;
            var cc = core.AddComponent<MeshCollider>();
            cc.sharedMesh = mc.sharedMesh;
        }
    }
}
