// Stand-in for the game's machines in its level assets: a vending machine with four buttons, a card
// reader and a price screen, and an upgrade computer whose perk page offers the game's perks; each
// sits in a level at the path where the game keeps it, as does a silo door that links to the frame
// around it. Also the items the machine sells and the game's perks.
using TMPro;
using UnityEngine;

namespace Game;

public static partial class World
{
    static partial void AddMachines(WKAssetDatabase database)
    {
        var flare = MachineItem(database, "Item_Flare");
        MachineItem(database, "Item_Rope");
        foreach (var title in new[] { "High Flow", "Iron Grip", "Quick Hands", "Second Wind", "Soft Landing", "Deep Lungs" })
        {
            var perk = ScriptableObject.CreateInstance<Perk>();
            perk.title = title;
            perk.id = "perk" + title.Replace(" ", "");
            perk.name = "Perk_" + title.Replace(" ", "");
            database.perkAssets.Add(perk);
        }

        var machine = PropLevel(database, "M1_Silos_Air_01", "Entities (1)/Prop_VendingMachine", new Vector3(1, 2, 0.8f));
        var vending = machine.AddComponent<ENV_VendingMachine>();
        vending.purchaseList.Add(new ENV_VendingMachine.Purchase { name = "Flare", itemObject = flare, price = 4, purchaseSprite = MachinePicture(16) });
        vending.buttons = new ENV_VendingMachine.VendingButton[4];
        for (int i = 0; i < 4; i++)
        {
            var picture = MachinePart(machine, "Button_" + (i + 1), new Vector3(i % 2 == 0 ? -0.25f : 0.25f, i < 2 ? 0.5f : 0f, 0.41f)).AddComponent<SpriteRenderer>();
            vending.buttons[i] = new ENV_VendingMachine.VendingButton { sprite = picture };
        }
        MachinePart(machine, "Prop_CardReader_01", new Vector3(0.4f, -0.4f, 0.41f));
        var screen = MachinePart(machine, "Price Screen", new Vector3(0, 0.85f, 0.41f)).AddComponent<TextMeshPro>();
        screen.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        screen.text = "VEND";

        var console = PropLevel(database, "M3_Habitation_Shaft_Intro", "Entities/Props/Prop_UpgradeConsole_Main", new Vector3(1, 1.2f, 0.6f));
        var computer = console.AddComponent<OS_Computer_Interface>();
        computer.playerPosition = MachinePart(console, "Player Position", new Vector3(0, -0.6f, 1.2f)).transform;
        var os = MachinePart(console, "OS", Vector3.zero).AddComponent<OS_Manager>();
        os.worldInterface = computer;
        MachinePart(os.gameObject, "App_Perks", Vector3.zero).AddComponent<App_PerkPage>();

        var door = PropLevel(database, "M1_Silos_Broken_01", "SiloDoor (1)", new Vector3(3, 3, 0.3f)).AddComponent<ENV_SiloDoor>();
        door.frame = MachinePart(MachinePart(MachinePart(door.transform.parent.gameObject, "M1_Broken_01", Vector3.zero), "Level_Hull", Vector3.zero),
            "LU_Transition_Entrance_01", new Vector3(0, 0, -1));
        door.frameLight = MachinePart(door.frame, "Door Light", new Vector3(0, 3.5f, 0)).transform;
    }

    static Item_Object MachineItem(WKAssetDatabase database, string name)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        var item = prefab.AddComponent<Item_Object>();
        item.itemData.prefabName = name;
        item.itemData.normalSprite = MachinePicture(32);
        database.itemPrefabs.Add(prefab);
        return item;
    }

    static Sprite MachinePicture(int pixels) => Sprite.Create(new Texture2D(pixels, pixels), new Rect(0, 0, pixels, pixels), new Vector2(0.5f, 0.5f), 64);

    // A level asset holding one prop with a body at the given path; its spawn is in front of the prop.
    static GameObject PropLevel(WKAssetDatabase database, string levelName, string path, Vector3 size)
    {
        var root = new GameObject(levelName);
        root.SetActive(false);
        var level = root.AddComponent<M_Level>();
        level.levelName = levelName;
        level.spawnPosition = MachinePart(root, "Spawn", new Vector3(0, 0, 3)).transform;
        var at = root;
        foreach (var name in path.Split('/')) at = MachinePart(at, name, Vector3.zero);
        at.transform.localPosition = new Vector3(0, size.y / 2, 0);
        at.AddComponent<MeshFilter>().sharedMesh = Box(size);
        at.AddComponent<MeshRenderer>();
        at.AddComponent<BoxCollider>().size = size;
        database.levelAssets.Add(M_Level.LevelAssetHolder.GetNewHolderFromLevel(level));
        return at;
    }

    static GameObject MachinePart(GameObject parent, string name, Vector3 at)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent.transform, false);
        part.transform.localPosition = at;
        return part;
    }
}
