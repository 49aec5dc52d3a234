/*
 * Gives a new run a fixed starter loadout and a 30,000 opening wallet, and routes stamina
 * regeneration through the plugin, by rewriting game methods with Harmony transpilers.
 * StarterPatch redirects the new-game callback's gear and wallet calls into
 * StarterLoadout.GiveGear and SetMoney. Those two methods act only while RunSelection reports a
 * fresh scene. GiveGear builds a starter array from the native gear, the two guns and the
 * StarterSupplies list, hands it to the game's own method, then fits the attachments and verifies
 * the result. Each transpiler throws if the instruction pattern it expects is not found exactly
 * once.
 */
namespace ScavlandGangLand;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch]
static class RegenPatch
{
    /// <summary>
    /// The nested iterator type behind Stamina's regeneration coroutine; MoveNext on it runs the
    /// coroutine body.
    /// </summary>
    static Type Iterator => AccessTools.Inner(typeof(Stamina), "<RegenCoroutine>d__21");
    static MethodBase TargetMethod() => AccessTools.DeclaredMethod(Iterator, "MoveNext");
    /// <summary>
    /// After the Status.valueIncrease load, the loaded value is still on the stack, so the pushed
    /// Stamina instance (this iterator's outer object) is passed with it to Plugin.Regen, and
    /// Plugin.Regen's return value is used in place of the field.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var valueIncrease = AccessTools.Field(typeof(Status), "valueIncrease");
        var outer = AccessTools.Field(Iterator, "<>4__this");
        var count = 0;
        foreach (var item in instructions)
        {
            yield return item;
            if (item.opcode != OpCodes.Ldfld || !Equals(item.operand, valueIncrease)) continue;
            count++;
            yield return new CodeInstruction(OpCodes.Ldarg_0);
            yield return new CodeInstruction(OpCodes.Ldfld, outer);
            yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Plugin), nameof(Plugin.Regen)));
        }
        // Runs only after every instruction is yielded, so a method with zero or several matches
        // fails patching instead of being half-rewritten.
        if (count != 1) throw new InvalidOperationException("Native stamina regeneration adapter changed.");
    }
}

/// <summary>
/// Tracks one new-run selection across scene entry. Example: Arm(true) sets Pending; EnterScene
/// then makes FreshScene true; the first MarkStarterApplied returns true and later ones false;
/// ConsumeFreshRun returns true and resets all three flags.
/// </summary>
internal sealed class RunSelection
{
    internal bool Pending { get; private set; }
    internal bool SceneActive { get; private set; }
    internal bool StarterApplied { get; private set; }
    internal bool FreshScene => Pending && SceneActive;
    internal bool MarkStarterApplied()
    {
        // Succeeds at most once per Arm call, and only while the scene is fresh.
        if (!FreshScene || StarterApplied) return false;
        StarterApplied = true;
        return true;
    }
    internal long StartingMoney(long native) => FreshScene ? 30_000L : native;
    internal void Arm(bool selected) { Pending = selected; SceneActive = false; StarterApplied = false; }
    /// <summary>
    /// SceneActive can only become true for a pending selection.
    /// </summary>
    internal void EnterScene() => SceneActive = Pending;
    /// <summary>
    /// The result is read before Arm(false) clears the flags.
    /// </summary>
    internal bool ConsumeFreshRun() { var value = Pending && SceneActive; Arm(false); return value; }
}

// Marker data is confined to this fixed folder and validates a SHA-256 filename, header and
// echoed identity before trust.
internal sealed class RunStore
{
    readonly string directory;
    internal RunStore(string directory) { this.directory = System.IO.Path.GetFullPath(directory); }
    /// <summary>
    /// Names the marker by the uppercase hex SHA-256 of the UTF-8 identity, so any identity of 1 to
    /// 200 characters maps to a fixed 64-character filename inside the folder.
    /// </summary>
    string FileFor(string run)
    {
        if (string.IsNullOrEmpty(run) || run.Length > 200) throw new ArgumentException("Invalid run identity.");
        using (var digest = System.Security.Cryptography.SHA256.Create())
        {
            var hash = BitConverter.ToString(digest.ComputeHash(System.Text.Encoding.UTF8.GetBytes(run))).Replace("-", "");
            return System.IO.Path.Combine(directory, hash + ".gangland");
        }
    }
    internal bool Contains(string run)
    {
        // Null or empty returns false here instead of reaching FileFor's exception; an identity
        // over 200 characters still throws.
        if (string.IsNullOrEmpty(run)) return false;
        string file = FileFor(run);
        // The whole file must equal the header line plus the identity line, so a hash match with
        // other content counts as absent.
        return System.IO.File.Exists(file) && System.IO.File.ReadAllText(file) == "GangLand/1\n" + run + "\n";
    }
    internal void AddNewRun(string run)
    {
        string file = FileFor(run);
        string content = "GangLand/1\n" + run + "\n";
        System.IO.Directory.CreateDirectory(directory);
        if (System.IO.File.Exists(file))
        {
            // An existing file is accepted only if its content checks out; otherwise nothing is
            // overwritten.
            if (!Contains(run)) throw new System.IO.InvalidDataException("Existing GangLand marker is invalid.");
            return;
        }
        // CreateNew fails with an IOException if the file appears between the existence check and
        // this call.
        using (var stream = new System.IO.FileStream(file, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(content);
            stream.Write(data, 0, data.Length);
        }
    }
}

internal static class OpeningWallet
{
    /// <summary>
    /// Example: Amount(500, true, true) is 30,000; if either flag is false, 500 is returned.
    /// </summary>
    internal static int Amount(int native, bool newGame, bool gangLand)
        => newGame && gangLand ? 30_000 : native;
}
internal static class Rules
{
    internal const float Damage = 0.7f;
    internal const float Stamina = 2f;
    internal const float Regen = 2f;
    /// <summary>
    /// Only positive finite values are scaled: Scale(10, 0.7f) gives 7, while zero, negatives, NaN
    /// and infinities come back unchanged.
    /// </summary>
    internal static float Scale(float value, float multiplier)
        => value > 0f && !float.IsNaN(value) && !float.IsInfinity(value) ? value * multiplier : value;
}

internal static class StarterLoadout
{
    internal const string Primary = "c4cb8f1c6c3bddb458bae434f9e3263f";
    internal const string Secondary = "f097f41a4299b3241a3decd1b9ea8338";
    internal static readonly string[] PrimaryParts =
    {
        "16fbb41ff0e8add449f30caf10546a61",
        "b076fb6f55f54ce46acee3ada43018a7",
        "3e95b0a3ad4116a439f3edeed7bbb212",
        "ca8a917cff4a0c14fbd641f0e77b1540",
        "748a3e72713bb5147a755ae9ef2ccd2e",
        "e1ed0bfd16a12634dbf51e4e230a3f3a",
        "4ee975d324ad2eb499f40da04d0c420c",
        "50405e5a7e7e06f4881564b350126a31"
    };
    internal static readonly string[] SecondaryParts =
    {
        "49ea02de4d882e542868d0e8117d8db5",
        "fd1d7b2d68a27f548b783e1ec8e43fb5"
    };
    /// <summary>
    /// Resolves a GUID through the game's item database and requires the prefab to carry a GunItem
    /// for guns or a GunAttachmentBase for parts.
    /// </summary>
    static ItemSO Find(string id, bool gun)
    {
        var item = TrueSingleton<__Scripts.Script_Managers.DatabaseManager>.Instance.ItemDatabase.GetByGuid(id);
        if (item == null || item.itemPrefab == null || (gun ? item.itemPrefab.GetComponent<__Scripts.InventorySystem.Main_Inventory_Scripts.Items.GunItem>() == null : item.itemPrefab.GetComponent<__Scripts.GunModding.Attachments.Base.GunAttachmentBase>() == null))
            throw new InvalidOperationException("Missing starter " + (gun ? "weapon " : "part ") + id);
        return item;
    }
    static ItemSO[] FindParts(string[] ids)
    {
        var result = new ItemSO[ids.Length];
        // Keeps array order, which later decides the order parts are fitted.
        for (int i = 0; i < ids.Length; i++) result[i] = Find(ids[i], false);
        return result;
    }
    /// <summary>
    /// Builds a one-off starter entry equipped in the given slot with count 1 and durability 100;
    /// the caller destroys it.
    /// </summary>
    static PlayerStarterItems NewWeapon(ItemSO item, EquipmentSlotType slot)
    {
        var weapon = ScriptableObject.CreateInstance<PlayerStarterItems>();
        weapon.itemSO = item;
        weapon.itemEquiped = true;
        weapon.slotType = slot;
        weapon.itemCount = 1;
        weapon.itemDurability = 100;
        return weapon;
    }
    /// <summary>
    /// Stands in for the instance call InventoryController.PlayerStarterGear, so the receiver
    /// arrives as the first argument.
    /// </summary>
    internal static void GiveGear(InventoryController inventory, PlayerStarterItems[] native)
    {
        // Outside a fresh scene or for any inventory other than the player's, the native gear is
        // given unchanged.
        if (Plugin.Live == null || !Plugin.Selection.FreshScene || inventory == null || inventory != InventoryController.playerInventory || !inventory.isPlayerInventory) { inventory.PlayerStarterGear(native); return; }
        // Once the starter has been applied for this selection, a second call gives nothing, not
        // even the native gear.
        if (Plugin.Selection.StarterApplied) return;
        PlayerStarterItems primary = null;
        PlayerStarterItems secondary = null;
        var temporarySupplies = new List<PlayerStarterItems>();
        bool given = false;
        try
        {
            // Every asset is resolved and type-checked before anything is given, so a missing item
            // falls back to native gear.
            var primaryAsset = Find(StarterLoadout.Primary, true);
            var secondaryAsset = Find(StarterLoadout.Secondary, true);
            var primaryParts = FindParts(StarterLoadout.PrimaryParts);
            var secondaryParts = FindParts(StarterLoadout.SecondaryParts);
            var supplyAssets = new Dictionary<string, ItemSO>();
            foreach (var supply in StarterSupplies.Requested)
            {
                var asset = TrueSingleton<__Scripts.Script_Managers.DatabaseManager>.Instance.ItemDatabase.GetByGuid(supply.Id);
                // Each supply must have a UI prefab and match its kind: AmmoSO for Ammo,
                // RepairItemSO for Repair, ConsumableObject for everything else.
                if (asset == null || asset.uiPrefab == null || (supply.Kind == StarterSupplyKind.Ammo ? !(asset is AmmoSO) : supply.Kind == StarterSupplyKind.Repair ? !(asset is RepairItemSO) : !(asset is ConsumableObject))) throw new InvalidOperationException("Missing starter supply: " + supply.Name);
                supplyAssets.Add(supply.Id, asset);
            }
            primary = NewWeapon(primaryAsset, EquipmentSlotType.MainGun);
            secondary = NewWeapon(secondaryAsset, EquipmentSlotType.SideArm);
            var starterGear = new List<PlayerStarterItems>();
            // Keeps native entries that are not guns and are not equipped in either gun slot, so
            // the starter weapons take those slots.
            foreach (var item in native) if (item != null && !(item.itemSO is GunItemSO) && (!item.itemEquiped || (item.slotType != EquipmentSlotType.MainGun && item.slotType != EquipmentSlotType.SideArm))) starterGear.Add(item);
            starterGear.Add(primary);
            starterGear.Add(secondary);
            starterGear = StarterSupplies.Replace(
                starterGear,
                entry => entry.itemSO == null ? null : entry.itemSO.guid,
                supply =>
                {
                var supplyEntry = ScriptableObject.CreateInstance<PlayerStarterItems>();
                temporarySupplies.Add(supplyEntry);
                supplyEntry.itemSO = supplyAssets[supply.Id]; supplyEntry.itemCount = supply.Count;
                supplyEntry.itemEquiped = false; supplyEntry.slotType = EquipmentSlotType.None;
                supplyEntry.itemDurability = 100; return supplyEntry; });
            // The game's own method places the gear; everything after this only fits parts and
            // verifies.
            inventory.PlayerStarterGear(starterGear.ToArray());
            given = true;
            var primaryGun = Equipped(inventory, EquipmentSlotType.MainGun, StarterLoadout.Primary);
            var secondaryGun = Equipped(inventory, EquipmentSlotType.SideArm, StarterLoadout.Secondary);
            Fit(primaryGun, primaryParts); Fit(secondaryGun, secondaryParts);
            CheckParts(primaryGun, StarterLoadout.PrimaryParts); CheckParts(secondaryGun, StarterLoadout.SecondaryParts);
            // Checks run after fitting, and the applied flag is set only after all of them pass.
            CheckSupplies(inventory, supplyAssets);
            Plugin.Selection.MarkStarterApplied();
            Plugin.Live.Logger.LogInfo("GangLand starter equipped: MainGun=Bahadir 920, 8 requested parts, FMJ " + primaryGun.AmmoCount + "/" + primaryGun.AmmoCapacity + "; SideArm=PM Nikolay PB, 2 requested parts, FMJ " + secondaryGun.AmmoCount + "/" + secondaryGun.AmmoCapacity + "; condition=100%; bag: 250 FMJ + 250 AP pistol ammo, 5 AI-2 Medkits, 5 IFAK Medkits, 5 Stimpacks, 5 Bandages, 5 Gun Cleaning Rods (verified).");
        }
        catch (Exception e)
        {
            Plugin.Live.Logger.LogError("GangLand starter equipment failed; " + (given ? "keeping the starter gear already given: " : "restoring native NEW-RUN starter gear: ") + e);
            // A failure before the starter gear is given passes the untouched native array to the
            // game instead; after it, native gear would land on top of the starter gear.
            if (!given) inventory.PlayerStarterGear(native);
        }
        finally { if (primary != null) UnityEngine.Object.Destroy(primary); if (secondary != null) UnityEngine.Object.Destroy(secondary); foreach (var supply in temporarySupplies) UnityEngine.Object.Destroy(supply); }
    }
    /// <summary>
    /// Counts must match exactly. Example: if the bag takes only 200 of the 250 FMJ rounds,
    /// actual=200 differs from 250 and this throws.
    /// </summary>
    static void CheckSupplies(InventoryController inventory, Dictionary<string, ItemSO> assets)
    {
        foreach (var supply in StarterSupplies.Requested)
        {
            int actual = inventory.GetItemQuantity(assets[supply.Id]);
            if (actual != supply.Count) throw new InvalidOperationException("Starter supply quantity mismatch: " + supply.Name + " requested=" + supply.Count + " actual=" + actual + "; check bag capacity.");
        }
    }
    /// <summary>
    /// Follows slot, then UI item, then physical GunItem, and requires its GUID to match expected.
    /// </summary>
    static __Scripts.Guns.Gun Equipped(InventoryController inventory, EquipmentSlotType slotType, string expected)
    {
        var slot = inventory.GetEquipmentSlot(slotType);
        var item = slot == null ? null : slot.SlotInventoryUIItem as __Scripts.InventorySystem.Main_Inventory_Scripts.InventoryItems.PhysicalInventoryUIItem;
        var gunItem = item == null ? null : item.physicalItem as __Scripts.InventorySystem.Main_Inventory_Scripts.Items.GunItem;
        if (gunItem == null || gunItem.itemSO == null || gunItem.itemSO.guid != expected || gunItem.gun == null) throw new InvalidOperationException("Native equip did not fill " + slotType + " with " + expected);
        // Initializes the gun from its prefab before attachment points are queried.
        gunItem.gun.EnsureInitializedFromPrefab();
        return gunItem.gun;
    }
    static void Fit(__Scripts.Guns.Gun gun, ItemSO[] parts)
    {
        foreach (var part in parts)
        {
            var instance = UnityEngine.Object.Instantiate(part.itemPrefab);
            bool attached = false;
            try
            {
                var attachment = instance.GetComponent<__Scripts.GunModding.Attachments.Base.GunAttachmentBase>();
                attachment.EnsureInitialized();
                if (attachment.item == null || attachment.item.itemSO == null || attachment.item.itemSO.guid != part.guid) throw new InvalidOperationException("Starter attachment prefab identity mismatch: " + part.guid);
                __Scripts.GunModding.GunAttachmentPoint target = null;
                // The first compatible point is taken, searching with the argument true.
                foreach (var mount in gun.GetAllGunAttachmentPoints(true)) if (mount.CanAttachAttachment(attachment)) { target = mount; break; }
                if (target == null) throw new InvalidOperationException("No compatible starter mount: " + part.guid);
                // AttachAttachment returns the attachment it displaced, which is destroyed.
                var previous = target.AttachAttachment(attachment, null, null, false);
                attached = true;
                if (previous != null) UnityEngine.Object.Destroy(previous.gameObject);
            }
            finally { if (!attached) UnityEngine.Object.Destroy(instance); }
        }
    }
    /// <summary>
    /// Only checks that each expected GUID is present; extra attachments on the gun are not
    /// rejected.
    /// </summary>
    static void CheckParts(__Scripts.Guns.Gun gun, string[] expected)
    {
        var actual = new HashSet<string>();
        foreach (var attachment in gun.GetAllGunAttachments(true)) if (attachment.item != null && attachment.item.itemSO != null) actual.Add(attachment.item.itemSO.guid);
        foreach (var part in expected) if (!actual.Contains(part)) throw new InvalidOperationException("Starter attachment missing after assembly: " + part);
    }
    internal static void SetMoney(long native)
    {
        // Stands in for the PlayerWallet.money setter, taking the value the game computed. With
        // the plugin live, a fresh scene gets 30,000; otherwise the native value is kept.
        PlayerWallet.money = Plugin.Live == null ? native : Plugin.Selection.StartingMoney(native);
        if (Plugin.Live != null && Plugin.Selection.FreshScene)
            Plugin.Live.Logger.LogInfo("GangLand pre-save wallet=" + PlayerWallet.money + "; requested starter complete=" + Plugin.Selection.StarterApplied + ".");
    }
}
[HarmonyPatch]
static class StarterPatch
{
    static MethodBase TargetMethod()
    {
        // The closure class and lambda name belong to GameManager's LoadNewGame callback.
        var display = AccessTools.Inner(typeof(GameManager), "<>c__DisplayClass61_0");
        return AccessTools.DeclaredMethod(display, "<LoadNewGame>b__1");
    }
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // PlayerStarterGear and the wallet setter must each be called exactly once here.
        var gear = AccessTools.Method(typeof(InventoryController), "PlayerStarterGear", new Type[] { typeof(PlayerStarterItems[]) });
        var money = AccessTools.PropertySetter(typeof(PlayerWallet), "money");
        int gearCalls = 0, walletCalls = 0;
        foreach (var item in instructions)
        {
            // The call is changed to static Call with a static replacement, so the stack already
            // holding receiver and array matches GiveGear's parameters unchanged.
            if (item.Calls(gear)) { gearCalls++; item.opcode = OpCodes.Call; item.operand = AccessTools.Method(typeof(StarterLoadout), "GiveGear", new Type[] { typeof(InventoryController), typeof(PlayerStarterItems[]) }); }
            else if (item.Calls(money)) { walletCalls++; item.opcode = OpCodes.Call; item.operand = AccessTools.Method(typeof(StarterLoadout), "SetMoney", new Type[] { typeof(long) }); }
            yield return item;
        }
        if (gearCalls != 1 || walletCalls != 1) throw new InvalidOperationException("Native new-run starter callback changed.");
    }
}
internal sealed class StarterSupply
{
    internal readonly string Id; internal readonly string Name; internal readonly int Count;
    internal readonly StarterSupplyKind Kind;
    /// <summary>
    /// Kind defaults to Medical when omitted.
    /// </summary>
    internal StarterSupply(string id, string name, int count, StarterSupplyKind kind = StarterSupplyKind.Medical) { Id = id; Name = name; Count = count; Kind = kind; }
}
internal static class StarterSupplies
{
    /// <summary>
    /// Ids must be distinct, because GiveGear adds them as dictionary keys.
    /// </summary>
    internal static readonly StarterSupply[] Requested = new[]
    {
        new StarterSupply("e52672815e2ec0840ace5cf193415864", "Pistol FMJ Ammo", 250, StarterSupplyKind.Ammo),
        new StarterSupply("f125271e9f4cb1342893b06e0dbcfa98", "Pistol AP Ammo", 250, StarterSupplyKind.Ammo),
        new StarterSupply("42eaf411c8accac4daccabb25e62fe5f", "AI-2 Medkit", 5, StarterSupplyKind.Medical),
        new StarterSupply("97be617594597b14f9079819c345d172", "Stimpack", 5, StarterSupplyKind.Medical),
        new StarterSupply("292b521b821f22d4f9ec5a65d2d6f335", "Bandage", 5, StarterSupplyKind.Medical),
        new StarterSupply("bbae58c5d57e02b4085400ee7ce2e613", "IFAK Medkit", 5, StarterSupplyKind.Medical),
        new StarterSupply("fa07822b8e7ffb146a5f8050689049ff", "Gun Cleaning Rod", 5, StarterSupplyKind.Repair)
    };
    /// <summary>
    /// Drops every native entry whose id is requested, then appends one new entry per requested
    /// supply in list order. Example: native [knife, FMJ x30] gives [knife, FMJ x250, AP x250, …].
    /// An entry whose id is null is kept.
    /// </summary>
    internal static List<T> Replace<T>(IEnumerable<T> native, Func<T, string> itemId, Func<StarterSupply, T> create)
    {
        var result = new List<T>();
        var requested = new HashSet<string>();
        foreach (var supply in Requested) requested.Add(supply.Id);
        foreach (var entry in native) if (!requested.Contains(itemId(entry))) result.Add(entry);
        foreach (var supply in Requested) result.Add(create(supply));
        return result;
    }
}
