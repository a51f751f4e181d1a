// Stand-in for what the game holds for playing a map: item prefabs (rebar, explosive rebar, a flare
// gun that shoots a projectile, a note, pitons, food), a crate entity, perks and binding perks, a
// trinket, the HUD text whose font world texts borrow, and a level holding a vending machine prop.
using TMPro;
using UnityEngine;

namespace Game;

public static partial class World
{
    static partial void AddPlay(WKAssetDatabase database)
    {
        // Prefabs wait under an inactive holder; each is active itself, so a copy of one is live.
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        var metal = new Material(Shader.Find("Standard")) { name = "Metal" };

        // A box with a renderer and a collider, centred on its object.
        GameObject Body(Transform parent, string name, Vector3 size)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = Box(size);
            go.AddComponent<MeshRenderer>().sharedMaterial = metal;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        Item_Object Item(string name, HandItem hand = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(prefabs.transform, false);
            var item = go.AddComponent<Item_Object>();
            item.itemData = new Item { prefabName = name, handItemAsset = hand };
            database.itemPrefabs.Add(go);
            return item;
        }
        var rebar = Item("Item_Rebar");
        Item("Item_Rebar_Explosive");
        var flare = new GameObject("Flare_Projectile");
        flare.transform.SetParent(prefabs.transform, false);
        flare.AddComponent<Projectile>();
        var gun = ScriptableObject.CreateInstance<HandItem_Shoot>();
        gun.projectile = flare;
        gun.shootSpeed = 20f;
        Item("Item_Flaregun", gun);
        Item("Item_Note", ScriptableObject.CreateInstance<HandItem_Note>()).itemData.dataModules.Add(new Item_Data_Text());
        var pitons = Item("Item_Pitons");
        Item("Item_Food");

        // A crate the game can spawn: a 1 m box set out clear of the ground it lands on.
        var crate = Body(prefabs.transform, "Prop_Crate", Vector3.one).AddComponent<GameEntity>();
        crate.spawnWithBounds = true;
        CL_GameManager.gMan.gameEntityPrefabs.Add(crate);

        Perk AddPerk(string id, string title)
        {
            var perk = ScriptableObject.CreateInstance<Perk>();
            perk.id = perk.name = id;
            perk.title = title;
            database.perkAssets.Add(perk);
            return perk;
        }
        AddPerk("Perk_Lookout", "Lookout");
        var featherfall = AddPerk("Perk_Featherfall", "Featherfall");
        AddPerk("Perk_Binding_Heavy", "Heavy Burden");
        AddPerk("Perk_Binding_Brittle", "Brittle Bones");
        var trinket = ScriptableObject.CreateInstance<Trinket>();
        trinket.name = "Trinket_Climber";
        trinket.title = "Climber's Kit";
        trinket.itemsToGrant.Add(pitons);
        trinket.perksToGrant.Add(featherfall);

        var hud = new GameObject("HUD_Text").AddComponent<TextMeshProUGUI>();
        hud.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        hud.font.name = "HUD Font";

        // A level (kept as an asset, inactive) with a vending machine facing its spawn, in a database
        // of its own, as the game keeps its levels in more than one.
        var root = new GameObject("M1_Silos_Air_01");
        root.SetActive(false);
        var entities = new GameObject("Entities (1)").transform;
        entities.SetParent(root.transform, false);
        var machine = new GameObject("Prop_VendingMachine");
        machine.transform.SetParent(entities, false);
        machine.transform.localPosition = new Vector3(2, 0, 3);
        Body(machine.transform, "Body", new Vector3(1.2f, 2f, 0.8f)).transform.localPosition = Vector3.up;
        var vending = machine.AddComponent<ENV_VendingMachine>();
        vending.purchaseList.Add(new ENV_VendingMachine.Purchase { name = "Rebar", itemObject = rebar, price = 5 });
        vending.buttons = new[] { new ENV_VendingMachine.VendingButton(), new ENV_VendingMachine.VendingButton() };
        var spawn = new GameObject("Spawn").transform;
        spawn.SetParent(root.transform, false);
        spawn.localPosition = new Vector3(2, 0, 6);
        var level = root.AddComponent<M_Level>();
        level.levelName = "M1_Silos_Air_01";
        level.spawnPosition = level.levelEntrance = level.levelExit = spawn;
        var props = ScriptableObject.CreateInstance<WKAssetDatabase>();
        props.id = "props";
        props.levelAssets.Add(M_Level.LevelAssetHolder.GetNewHolderFromLevel(level));
        CL_AssetManager.AddNewDatabase(props.id, props);
    }
}
