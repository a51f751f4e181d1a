// The host words for playing a map: press a button object, aim the camera, start a normal run, and
// show the inventory, the player, the texts in the world, the current level's objects and what lies
// in the world besides them.
using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Game;

public partial class Host
{
    partial void PlayWord(string word, string[] a, ref bool done)
    {
        void Say(string line) => Console.WriteLine("[Host] " + line);
        string At(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);
        string Num(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);
        var player = ENT_Player.playerObject;
        switch (word)
        {
            case "press":
                // As when the player clicks the object: its button's event fires.
                string name = string.Join(" ", a);
                var button = Object.FindObjectsOfType<CL_Button>().FirstOrDefault(b => b.name == name);
                Say(button == null ? $"no button on '{name}'" : $"pressed '{name}'");
                button?.activeEvent.Invoke();
                break;
            case "aim":
                var eyes = Camera.main.transform;
                eyes.LookAt(new Vector3(F(a[0]), F(a[1]), F(a[2])));
                Say($"camera at {At(eyes.position)} looking along {At(eyes.forward)}");
                break;
            case "newrun":
                Say("a normal run starts");
                World.StartRun();
                break;
            case "inventory":
                var items = Inventory.instance.items.GroupBy(i => i.prefabName).Select(g => g.Count() == 1 ? g.Key : $"{g.Key} x{g.Count()}");
                Say("inventory: " + (items.Any() ? string.Join(", ", items) : "empty"));
                Say("perks: " + (player.perks.Count > 0 ? string.Join(", ", player.perks.Select(p => $"{p.id} ({p.title})")) : "none"));
                var buffs = player.curBuffs.containers.Select(c => $"{c.id} [{string.Join(", ", c.buffs.Select(b => b.id + " " + Num(b.maxAmount)))}]"
                    + (c.loseOverTime ? $" losing {Num(c.loseRate)}/s" : ""));
                Say("buffs: " + (buffs.Any() ? string.Join(", ", buffs) : "none"));
                break;
            case "player":
                Say($"player at {At(player.transform.position)}, {(player.IsGrounded(true) ? "standing" : "in the air")}, " +
                    $"godmode {(player.GetGodMode() ? "on" : "off")}, noclip {(player.noclip ? "on" : "off")}, " +
                    $"speeds {Num(player.speed)} walk {Num(player.sprintSpeed)} sprint {Num(player.crouchSpeed)} crouch {Num(player.swimSpeed)} swim, " +
                    $"extra jumps {player.extraJumps}, grip {string.Join("/", player.hands.Select(h => Num(h.gripStrength)))}");
                break;
            case "texts":
                // The texts standing in the world (not the HUD's).
                foreach (var text in Object.FindObjectsOfType<TextMeshPro>())
                    Say($"text '{text.name}'{(text.transform.parent != null ? " on '" + text.transform.parent.name + "'" : "")} " +
                        $"at {At(text.transform.position)}: {text.text.Replace("\n", " | ")}");
                break;
            case "parts":
                var level = WorldLoader.instance.GetCurrentLevel()?.GetLevel();
                if (level == null) { Say("no level"); break; }
                void Show(Transform t, string indent)
                {
                    var parts = t.gameObject.GetComponents<Component>().Where(c => !(c is Transform) && !(c is MeshFilter)).Select(c => c switch
                    {
                        Renderer r => $"renderer [{string.Join(", ", r.sharedMaterials.Select(m => m != null ? m.name : "none"))}]",
                        Collider col => col.GetType().Name + (col.isTrigger ? " (trigger)" : ""),
                        Light l => $"light #{ColorUtility.ToHtmlStringRGB(l.color)} range {Num(l.range)}",
                        _ => c.GetType().Name,
                    });
                    Say($"{indent}{t.name}: layer {LayerMask.LayerToName(t.gameObject.layer)}" + string.Concat(parts.Select(p => "; " + p)));
                    foreach (Transform child in t) Show(child, indent + "  ");
                }
                Show(level.transform, "");
                break;
            case "world":
                // What lies in the world besides the levels: items, entities, machines, projectiles.
                foreach (var item in Object.FindObjectsOfType<Item_Object>())
                    Say($"item '{item.itemData.prefabName}' at {At(item.transform.position)}" + string.Concat(item.itemData.data.Select(d => "; " + d.Trim().Replace("\n", " | "))));
                foreach (var thing in Object.FindObjectsOfType<GameEntity>().Where(e => e != player).Cast<Component>()
                    .Concat(Object.FindObjectsOfType<ENV_VendingMachine>()))
                {
                    var bounds = thing.GetComponentsInChildren<Renderer>().Select(r => r.bounds).ToList();
                    Say($"{thing.GetType().Name} '{thing.name}' at {At(thing.transform.position)}" +
                        (bounds.Count > 0 ? $", its bottom at y {Num(bounds.Min(b => b.min.y))}" : "") +
                        $", in '{(thing.transform.root != thing.transform ? thing.transform.root.name : "the scene")}', up {At(thing.transform.up)}");
                }
                int flying = Object.FindObjectsOfType<Projectile>().Length;
                if (flying > 0) Say($"{flying} projectiles in flight");
                break;
            default:
                return;
        }
        done = true;
    }
}
