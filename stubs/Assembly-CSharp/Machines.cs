// Stand-in for the game's machines: vending machines and vendors, lockers, recyclers, computers and their perk page, silo doors.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public class ENV_VendingMachine : MonoBehaviour
{
    [System.Serializable]
    public class Purchase
    {
        public string name;
        public Item_Object itemObject;
        public List<GameObject> spawnAssets;
        public int price;
        public Sprite purchaseSprite;
        public float chance = 1f;
        public SpawnTable.SpawnSettings spawnSettings;
        public string requiredItemTag;
    }

    [System.Serializable]
    public class VendingButton
    {
        public SpriteRenderer sprite;
        public Purchase purchase;
        public bool available;
    }

    public string vendorId;
    public List<Purchase> purchaseList = new List<Purchase>();
    public VendingButton[] buttons = new VendingButton[0];

    private void Start() => GenerateOptions();

    // Each button gets a purchase drawn from the list.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateOptions()
    {
        if (purchaseList.Count == 0) return;
        foreach (VendingButton button in buttons)
        {
            button.purchase = purchaseList[UnityEngine.Random.Range(0, purchaseList.Count)];
            button.available = true;
        }
    }

    // The button is sold once: it goes out, and its item, if it has one, goes into the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Buy(int i, bool free, bool silent)
    {
        VendingButton button = buttons[i];
        if (!button.available) return;
        button.available = false;
        if (button.purchase?.itemObject == null || Inventory.instance == null) return;
        Inventory.instance.AddItemToInventoryScreen(Vector3.forward, button.purchase.itemObject.itemData.GetClone(), true, false, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuyFreeRandom()
    {
        if (buttons.Length > 0) Buy(UnityEngine.Random.Range(0, buttons.Length), true, true);
    }
}

public class ENV_RationVendor : MonoBehaviour
{
    public string saveId;
}

public class ENV_Vendor_Disk : MonoBehaviour
{
    public string id;
}

public class ENV_EquipmentLocker : MonoBehaviour
{
    public int lockerID;
}

public class ENV_Recycler : MonoBehaviour
{
    public void SetActive(bool on) => enabled = on;
}

public class UT_FacilityUpgrade_Activator : MonoBehaviour
{
    public bool invert, disableIfNotOwned;
    public UnityEvent ownedEvent, notOwnedEvent;
}

public class UT_IronKnuckleModeEnable : MonoBehaviour
{
}

// A silo door; it links to the door frame of its level and to the light on that frame.
public class ENV_SiloDoor : MonoBehaviour
{
    public Transform frameLight;
    public GameObject frame;
}

public class OS_Computer_Interface : MonoBehaviour
{
    public string computerID;
    public Transform playerPosition;
}

public class OS_Manager : MonoBehaviour
{
    public OS_Computer_Interface worldInterface;
}

// A screen of minCards to maxCards perk cards, drawn at random from the game's perks.
public class App_PerkPage : MonoBehaviour
{
    public int minCards = 1, maxCards = 3;
    public List<Perk> cards = new List<Perk>();
    private OS_Manager os;

    private void Awake() => os = GetComponentInParent<OS_Manager>();

    private void Start() => GenerateCards(false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateCards(bool refresh)
    {
        cards.Clear();
        int count = UnityEngine.Random.Range(minCards, maxCards + 1);
        for (int n = 0; n < count; n++)
        {
            Perk perk = GetRandomPerk();
            if (perk != null) cards.Add(perk);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Perk GetRandomPerk()
    {
        List<Perk> left = CL_AssetManager.GetFullCombinedAssetDatabase().perkAssets.FindAll(p => p != null && !cards.Contains(p));
        return left.Count == 0 ? null : left[UnityEngine.Random.Range(0, left.Count)];
    }
}
