// Stand-in for the game's own assembly (Assembly-CSharp), which can't be had here. This file: the
// item database with the game's catalogue entries the plugin and the native new-run kit use, the
// inventory with its equipment slots and bag, and guns with attachment mounts.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using __Scripts.Guns;
using __Scripts.GunModding;
using __Scripts.GunModding.Attachments.Base;
using __Scripts.InventorySystem.Main_Inventory_Scripts.InventoryItems;
using __Scripts.InventorySystem.Main_Inventory_Scripts.Items;

public enum EquipmentSlotType { None, MainGun, SideArm }

public class ItemSO : ScriptableObject
{
    public string guid;
    public GameObject itemPrefab;
    public GameObject uiPrefab;
}
public class GunItemSO : ItemSO { }
public class AmmoSO : ItemSO { }
public class ConsumableObject : ItemSO { }
public class RepairItemSO : ItemSO { }

public class PlayerStarterItems : ScriptableObject
{
    public ItemSO itemSO;
    public bool itemEquiped;
    public EquipmentSlotType slotType;
    public int itemCount;
    public int itemDurability;
}

public class ItemDatabase
{
    // guid|kind|name|magazine size and mounts of a gun, or the mount of a part
    private static readonly string[] Catalogue =
    {
        "c4cb8f1c6c3bddb458bae434f9e3263f|gun|Bahadir 920|8|muzzle barrel handguard stock grip sight magazine tactical",
        "f097f41a4299b3241a3decd1b9ea8338|gun|PM Nikolay PB|8|grip magazine",
        "7d1e0c3b9a2f4e6d8c5b1a0f9e8d7c6b|gun|Service Revolver|6|",
        "16fbb41ff0e8add449f30caf10546a61|part|Compensator|muzzle",
        "b076fb6f55f54ce46acee3ada43018a7|part|Long Barrel|barrel",
        "3e95b0a3ad4116a439f3edeed7bbb212|part|Rail Handguard|handguard",
        "ca8a917cff4a0c14fbd641f0e77b1540|part|Folding Stock|stock",
        "748a3e72713bb5147a755ae9ef2ccd2e|part|Pistol Grip|grip",
        "e1ed0bfd16a12634dbf51e4e230a3f3a|part|Red Dot|sight",
        "4ee975d324ad2eb499f40da04d0c420c|part|Tube Extension|magazine",
        "50405e5a7e7e06f4881564b350126a31|part|Flashlight|tactical",
        "49ea02de4d882e542868d0e8117d8db5|part|Rubber Grip|grip",
        "fd1d7b2d68a27f548b783e1ec8e43fb5|part|Extended Magazine|magazine",
        "e52672815e2ec0840ace5cf193415864|ammo|Pistol FMJ Ammo",
        "f125271e9f4cb1342893b06e0dbcfa98|ammo|Pistol AP Ammo",
        "42eaf411c8accac4daccabb25e62fe5f|medical|AI-2 Medkit",
        "97be617594597b14f9079819c345d172|medical|Stimpack",
        "292b521b821f22d4f9ec5a65d2d6f335|medical|Bandage",
        "bbae58c5d57e02b4085400ee7ce2e613|medical|IFAK Medkit",
        "fa07822b8e7ffb146a5f8050689049ff|repair|Gun Cleaning Rod",
    };
    // guid|slot|count of each entry of the native new-run kit
    private static readonly string[] Kit =
    {
        "7d1e0c3b9a2f4e6d8c5b1a0f9e8d7c6b|SideArm|1",
        "e52672815e2ec0840ace5cf193415864|None|40",
        "292b521b821f22d4f9ec5a65d2d6f335|None|3",
    };

    public readonly Dictionary<string, ItemSO> Items = new Dictionary<string, ItemSO>();

    public ItemDatabase()
    {
        foreach (string[] row in Catalogue.Select(line => line.Split('|')))
        {
            ItemSO item = row[1] == "gun" ? ScriptableObject.CreateInstance<GunItemSO>() :
                row[1] == "ammo" ? ScriptableObject.CreateInstance<AmmoSO>() :
                row[1] == "medical" ? ScriptableObject.CreateInstance<ConsumableObject>() :
                row[1] == "repair" ? ScriptableObject.CreateInstance<RepairItemSO>() :
                ScriptableObject.CreateInstance<ItemSO>();
            item.guid = row[0];
            item.name = row[2];
            item.uiPrefab = new GameObject(row[2] + " icon");
            if (row[1] == "gun")
            {
                item.itemPrefab = new GameObject(row[2]);
                Gun gun = item.itemPrefab.AddComponent<Gun>();
                gun.AmmoCapacity = int.Parse(row[3]);
                gun.mounts = row[4].Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
                item.itemPrefab.AddComponent<GunItem>().itemSO = item;
            }
            else if (row[1] == "part")
            {
                item.itemPrefab = new GameObject(row[2]);
                item.itemPrefab.AddComponent<Item>().itemSO = item;
                item.itemPrefab.AddComponent<GunAttachmentBase>().mount = row[3];
            }
            Items.Add(item.guid, item);
        }
    }

    public ItemSO GetByGuid(string guid) => guid != null && Items.TryGetValue(guid, out ItemSO item) ? item : null;

    public PlayerStarterItems[] StarterKit() => Kit.Select(line =>
    {
        string[] row = line.Split('|');
        PlayerStarterItems entry = ScriptableObject.CreateInstance<PlayerStarterItems>();
        entry.itemSO = GetByGuid(row[0]);
        entry.slotType = System.Enum.Parse<EquipmentSlotType>(row[1]);
        entry.itemEquiped = entry.slotType != EquipmentSlotType.None;
        entry.itemCount = int.Parse(row[2]);
        entry.itemDurability = 100;
        return entry;
    }).ToArray();
}

public class EquipmentSlot
{
    public PhysicalInventoryUIItem SlotInventoryUIItem;
}

public class InventoryController : MonoBehaviour
{
    public static InventoryController playerInventory;
    public bool isPlayerInventory;
    private readonly Dictionary<ItemSO, int> bag = new Dictionary<ItemSO, int>();
    private readonly Dictionary<EquipmentSlotType, EquipmentSlot> slots = new Dictionary<EquipmentSlotType, EquipmentSlot>();

    /// <summary>Equips each equipped entry in its slot, loaded, and puts the rest in the bag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerStarterGear(PlayerStarterItems[] items)
    {
        foreach (PlayerStarterItems entry in items)
        {
            if (entry == null || entry.itemSO == null) continue;
            if (!entry.itemEquiped) { bag[entry.itemSO] = GetItemQuantity(entry.itemSO) + entry.itemCount; continue; }
            Item physical = Instantiate(entry.itemSO.itemPrefab).GetComponent<Item>();
            if (physical is GunItem gunItem) gunItem.gun.AmmoCount = gunItem.gun.AmmoCapacity;
            GetEquipmentSlot(entry.slotType).SlotInventoryUIItem = new PhysicalInventoryUIItem { physicalItem = physical };
        }
    }

    public int GetItemQuantity(ItemSO item) => bag.TryGetValue(item, out int count) ? count : 0;

    public EquipmentSlot GetEquipmentSlot(EquipmentSlotType slotType)
    {
        if (!slots.TryGetValue(slotType, out EquipmentSlot slot)) slots.Add(slotType, slot = new EquipmentSlot());
        return slot;
    }
}

namespace __Scripts.InventorySystem.Main_Inventory_Scripts.Items
{
    public class Item : MonoBehaviour
    {
        public ItemSO itemSO;
    }

    public class GunItem : Item
    {
        public Gun gun;
        private void Awake() => gun = GetComponent<Gun>();
    }
}

namespace __Scripts.InventorySystem.Main_Inventory_Scripts.InventoryItems
{
    public class PhysicalInventoryUIItem
    {
        public Item physicalItem;
    }
}

namespace __Scripts.Guns
{
    public class Gun : MonoBehaviour
    {
        public int AmmoCount, AmmoCapacity;
        public string[] mounts;
        private List<GunAttachmentPoint> points;

        public void EnsureInitializedFromPrefab()
        {
            if (points == null) points = mounts.Select(mount => new GunAttachmentPoint(mount)).ToList();
        }

        public List<GunAttachmentPoint> GetAllGunAttachmentPoints(bool includeChildren)
        {
            EnsureInitializedFromPrefab();
            return points;
        }

        public List<GunAttachmentBase> GetAllGunAttachments(bool includeChildren) =>
            GetAllGunAttachmentPoints(includeChildren).Where(p => p.attachment != null).Select(p => p.attachment).ToList();
    }
}

namespace __Scripts.GunModding
{
    public class GunAttachmentPoint
    {
        public readonly string mount;
        public GunAttachmentBase attachment;
        public GunAttachmentPoint(string mount) { this.mount = mount; }

        public bool CanAttachAttachment(GunAttachmentBase candidate) => candidate != null && candidate.mount == mount;

        /// <summary>Fits the attachment and returns the one it displaced, if any.</summary>
        public GunAttachmentBase AttachAttachment(GunAttachmentBase candidate, Item owner, InventoryController source, bool playSound)
        {
            GunAttachmentBase previous = attachment;
            attachment = candidate;
            return previous;
        }
    }
}

namespace __Scripts.GunModding.Attachments.Base
{
    public class GunAttachmentBase : MonoBehaviour
    {
        public string mount;
        public Item item;
        public void EnsureInitialized()
        {
            if (item == null) item = GetComponent<Item>();
        }
    }
}

namespace __Scripts.Script_Managers
{
    public class DatabaseManager : TrueSingleton<DatabaseManager>
    {
        public ItemDatabase ItemDatabase;
        protected override void Awake()
        {
            base.Awake();
            ItemDatabase = new ItemDatabase();
        }
    }
}
