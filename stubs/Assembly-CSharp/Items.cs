// Stand-in for the game's item classes: items, their hand assets, the inventory and projectiles.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class Item
{
    public string prefabName;
    public HandItem handItemAsset;
    public Sprite normalSprite;
    public List<Item_Data> dataModules = new List<Item_Data>();
    public List<string> data = new List<string>();

    public Item GetClone(Item_Object owner = null)
    {
        Item clone = (Item)MemberwiseClone();
        clone.dataModules = new List<Item_Data>(dataModules ?? new List<Item_Data>());
        clone.data = new List<string>(data ?? new List<string>());
        return clone;
    }

    public void Destroy(bool silent)
    {
        if (Inventory.instance != null) Inventory.instance.items.Remove(this);
    }
}

[System.Serializable]
public class Item_Data
{
}

[System.Serializable]
public class Item_Data_Text : Item_Data
{
}

public class Item_Object : MonoBehaviour
{
    public Item itemData = new Item();
}

public class HandItem : ScriptableObject
{
}

public class HandItem_Note : HandItem
{
}

public class HandItem_Shoot : HandItem
{
    public GameObject projectile;
    public float shootSpeed, recoil, maxRecoilMagnitude;
}

public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    public List<Item> items = new List<Item>();

    private void Awake() => instance = this;

    public void AddItemToInventoryScreen(Vector3 position, Item item, bool playSound, bool fromWorld, bool refresh) => items.Add(item);

    public List<Item> GetItemsByPrefab(string prefabName, bool inHands, bool inBag) => items.FindAll(i => i.prefabName == prefabName);

    private void ClearInventory() => items.Clear();

    // A copy of the item's prefab, holding this item, placed in the world.
    public void DropItemIntoWorld(Item item, Vector3 position, bool thrown)
    {
        GameObject prefab = CL_AssetManager.GetFullCombinedAssetDatabase().itemPrefabs.Find(p => p != null && p.name == item.prefabName);
        if (prefab == null) return;
        GameObject copy = Instantiate(prefab, position, Quaternion.identity);
        copy.name = prefab.name;
        copy.GetComponent<Item_Object>().itemData = item;
        copy.SetActive(true);
    }
}

// Flies straight on for a few seconds, then goes.
public class Projectile : MonoBehaviour
{
    public List<string> damageTags = new List<string>();
    private Vector3 velocity;
    private float age;

    public void AddIgnore(GameObject ignored)
    {
    }

    public void Initialize(Vector3 startVelocity, GameEntity owner, Item item) => velocity = startVelocity;

    private void Update()
    {
        transform.position += velocity * Time.deltaTime;
        age += Time.deltaTime;
        if (age > 5f) Destroy(gameObject);
    }
}
