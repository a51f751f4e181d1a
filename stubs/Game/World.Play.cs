// Stand-in for what the game holds for playing a map: item prefabs (rebar, explosive rebar, a flare
// gun that shoots a projectile, a note, pitons, food), a crate entity, perks and binding perks, a
// trinket, and the HUD text whose font world texts borrow.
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
        // The rebar is thrown from the hand, and its throw pushes the player back.
        var throwRebar = ScriptableObject.CreateInstance<HandItem_Shoot>();
        throwRebar.shootSpeed = 40f;
        throwRebar.recoil = 0.3f;
        throwRebar.maxRecoilMagnitude = 0.06f;
        Item("Item_Rebar", throwRebar);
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
    }
}
