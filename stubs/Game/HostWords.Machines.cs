// The host words of the machines: use the vending machine or computer nearest the player.
using System;
using System.Linq;
using TMPro;
using UnityEngine;

namespace Game;

public partial class Host
{
    partial void MachineWord(string word, string[] a, ref bool done)
    {
        if (word != "use") return;
        done = true;
        var player = ENT_Player.playerObject;
        var nearest = UnityEngine.Object.FindObjectsOfType<ENV_VendingMachine>().Cast<Component>()
            .Concat(UnityEngine.Object.FindObjectsOfType<OS_Computer_Interface>())
            .OrderBy(m => (m.transform.position - player.transform.position).sqrMagnitude).FirstOrDefault();
        if (nearest == null) { Console.WriteLine("[Host] no machine or computer here"); return; }
        string act = a.Length > 0 ? a[0].ToLowerInvariant() : "";
        if (nearest is OS_Computer_Interface)
        {
            var page = nearest.GetComponentInChildren<App_PerkPage>();
            if (act == "refresh") page.GenerateCards(true);
            Console.WriteLine($"[Host] {nearest.name} perk cards: " + string.Join(", ", page.cards.Select(p => p.title)));
            return;
        }
        var machine = (ENV_VendingMachine)nearest;
        int had = Inventory.instance.items.Count;
        if (act == "buy") machine.Buy(int.Parse(a[1]) - 1, false, false);
        if (act == "free") machine.BuyFreeRandom();
        if (act == "buy" || act == "free")
            Console.WriteLine("[Host] got " + (Inventory.instance.items.Count > had ? Inventory.instance.items.Last().prefabName : "nothing"));
        if (act == "aim")
        {
            // The player looks at the picture of button N.
            Camera.main.transform.LookAt(machine.buttons[int.Parse(a[1]) - 1].sprite.transform.position);
            EngineLoop.Frame();
        }
        Console.WriteLine($"[Host] {machine.name}: card reader {(machine.GetComponentsInChildren<Transform>().Any(t => t.name.StartsWith("Prop_CardReader")) ? "on" : "gone")}, shows "
            + string.Join(", ", machine.GetComponentsInChildren<TextMeshPro>().Select(t => $"'{t.text}'")));
        for (int i = 0; i < machine.buttons.Length; i++)
        {
            var b = machine.buttons[i];
            Console.WriteLine($"[Host] button {i + 1}: " + (b.purchase == null ? "empty" : $"{b.purchase.name}, price {b.purchase.price}, {(b.available ? "available" : "not available")}"));
        }
    }
}
