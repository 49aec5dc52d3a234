/*
 * Tests for the GangLand run rules. A choice made in the runtime window outside gameplay makes the
 * next new game a GangLand run. That run gets a starter loadout and supplies, 30000 starting
 * money, a marker file tied to the save's RunId, and stronger stamina and health for the player
 * only. NewGame drives the choice through a queued GUI click and one frame before LoadNewGame, and
 * the helpers read the player's inventory through the item database. The last tests check
 * RunSelection, RunStore, StarterSupplies.Replace and Rules.Scale directly, without a World.
 */
using System;
using System.IO;
using System.Linq;
using Backend.SaveSystem;
using ScavlandGangLand;
using UnityEngine;
using Xunit;
using __Scripts.InventorySystem.Main_Inventory_Scripts.Items;
using __Scripts.Script_Managers;

namespace Tests
{
    public class GangLandTests
    {
        private const string Choice = "GangLand run for the next new game";
        /// <summary>
        /// Item id the native side arm must carry, compared in AssertNativeGear.
        /// </summary>
        private const string Revolver = "7d1e0c3b9a2f4e6d8c5b1a0f9e8d7c6b";

        /// <summary>Back at the menu, the player sets the window's choice, then starts a new game.</summary>
        private static void NewGame(World world, bool gangLand)
        {
            // The window offers the choice only outside gameplay, so the scene is marked
            // non-gameplay first.
            world.Game.IsCurrentSceneGameplay = false;
            // A click flips the toggle, so it is queued only when the current choice differs. The
            // frame lets OnGUI receive it before the new game starts.
            if (RuntimeWindow.selected != gangLand) GUI.Click(Choice);
            world.Frames(1);
            world.Game.LoadNewGame();
        }

        private static GunItem Equipped(EquipmentSlotType slot) =>
            InventoryController.playerInventory.GetEquipmentSlot(slot).SlotInventoryUIItem?.physicalItem as GunItem;

        /// <summary>
        /// Quantity of the item with this id in the player's inventory, resolved through the item
        /// database.
        /// </summary>
        private static int Count(string id) => InventoryController.playerInventory.GetItemQuantity(
            TrueSingleton<DatabaseManager>.Instance.ItemDatabase.GetByGuid(id));

        /// <summary>
        /// Native new-run gear: no main gun, the Revolver id as side arm, 40 of the first requested
        /// supply and 3 of the fifth.
        /// </summary>
        private static void AssertNativeGear()
        {
            Assert.Null(Equipped(EquipmentSlotType.MainGun));
            Assert.Equal(Revolver, Equipped(EquipmentSlotType.SideArm).itemSO.guid);
            Assert.Equal(40, Count(StarterSupplies.Requested[0].Id));
            Assert.Equal(3, Count(StarterSupplies.Requested[4].Id));
        }

        [Fact]
        public void ChoiceOutsideGameplayMakesTheNextNewGameAGangLandRun()
        {
            using World world = new World();
            NewGame(world, false);
            Assert.False(ScavlandGangLand.Plugin.Active);
            NewGame(world, true);
            Assert.True(RuntimeWindow.selected);
            Assert.True(ScavlandGangLand.Plugin.Active);
            // In gameplay the window offers no choice.
            GUI.Click(Choice);
            world.Frames(1);
            Assert.True(RuntimeWindow.selected);
        }

        [Fact]
        public void StarterLoadoutInAFreshGangLandRun_NativeGearOtherwise()
        {
            using World world = new World();
            NewGame(world, true);
            foreach ((EquipmentSlotType slot, string gun, string[] parts) in new[]
            {
                (EquipmentSlotType.MainGun, StarterLoadout.Primary, StarterLoadout.PrimaryParts),
                (EquipmentSlotType.SideArm, StarterLoadout.Secondary, StarterLoadout.SecondaryParts),
            })
            {
                // Each slot must hold the requested gun, exactly its requested attachments
                // (compared as sorted id lists) and a full magazine.
                GunItem item = Equipped(slot);
                Assert.Equal(gun, item.itemSO.guid);
                Assert.Equal(parts.OrderBy(id => id), item.gun.GetAllGunAttachments(true).Select(part => part.item.itemSO.guid).OrderBy(id => id));
                Assert.Equal(item.gun.AmmoCapacity, item.gun.AmmoCount);
            }
            foreach (StarterSupply supply in StarterSupplies.Requested) Assert.Equal(supply.Count, Count(supply.Id));
            Assert.Contains("GangLand starter equipped: MainGun=Bahadir 920, 8 requested parts, FMJ 8/8", world.Log);
            // A normal new game afterwards gets the native gear again, so the run's gear does not
            // carry over.
            NewGame(world, false);
            AssertNativeGear();
        }

        [Fact]
        public void MissingAssetGivesTheNativeGearAndAnError()
        {
            using World world = new World();
            // With one secondary part gone from the database, the starter fails before anything is
            // given. The native gear is given instead, and the missing id appears in the error.
            TrueSingleton<DatabaseManager>.Instance.ItemDatabase.Items.Remove(StarterLoadout.SecondaryParts[1]);
            NewGame(world, true);
            AssertNativeGear();
            Assert.Contains("[Error : GangLand - Gunner Director] GangLand starter equipment failed; restoring native NEW-RUN starter gear: " +
                "System.InvalidOperationException: Missing starter part " + StarterLoadout.SecondaryParts[1], world.Log);
        }

        [Fact]
        public void FailureAfterTheStarterIsGivenAddsNoNativeGearOnTop()
        {
            using World world = new World();
            // The primary gun keeps only its muzzle mount, so fitting fails once the gear is given.
            TrueSingleton<DatabaseManager>.Instance.ItemDatabase.GetByGuid(StarterLoadout.Primary).itemPrefab.GetComponent<__Scripts.Guns.Gun>().mounts = new[] { "muzzle" };
            NewGame(world, true);
            // The side arm and supplies already given stay, and no native gear is added on top.
            Assert.Equal(StarterLoadout.Secondary, Equipped(EquipmentSlotType.SideArm).itemSO.guid);
            foreach (StarterSupply supply in StarterSupplies.Requested) Assert.Equal(supply.Count, Count(supply.Id));
            Assert.Contains("GangLand starter equipment failed; keeping the starter gear already given", world.Log);
        }

        [Fact]
        public void StartingMoney30000InAFreshGangLandRun_10000Otherwise()
        {
            using World world = new World();
            NewGame(world, true);
            Assert.Equal(30000, PlayerWallet.money);
            // The save written at the start carries the same money as the wallet.
            Assert.Equal(30000, world.Game.LastSave.money);
            NewGame(world, false);
            Assert.Equal(10000, PlayerWallet.money);
            Assert.Equal(10000, world.Game.LastSave.money);
        }

        [Fact]
        public void MarkerBringsTheRulesBackOnLoad_OnlyForItsRun()
        {
            using World world = new World();
            NewGame(world, true);
            SaveData gangLand = world.Game.LastSave;
            // A GangLand new game leaves exactly one marker file in the GangLand folder.
            string marker = Directory.GetFiles(Path.Combine(world.Folder, "GangLand")).Single();
            NewGame(world, false);
            SaveData normal = world.Game.LastSave;
            // Loading turns the rules on only for the save whose RunId the marker names.
            world.Game.LoadGame(gangLand);
            Assert.True(ScavlandGangLand.Plugin.Active);
            world.Game.LoadGame(normal);
            Assert.False(ScavlandGangLand.Plugin.Active);
            // Rewriting the marker with the normal run's id turns the rules off for the GangLand
            // save.
            File.WriteAllText(marker, "GangLand/1\n" + normal.RunId + "\n");
            world.Game.LoadGame(gangLand);
            Assert.False(ScavlandGangLand.Plugin.Active);
        }

        [Fact]
        public void RulesHoldForThePlayerInAGangLandRunOnly()
        {
            using World world = new World();
            // A second body made before the run must keep native stamina and health.
            GameObject other = new GameObject("Scavenger");
            Stamina otherStamina = other.AddComponent<Stamina>();
            Health otherHealth = other.AddComponent<Health>();
            NewGame(world, true);
            // The GangLand player regains 20 instead of 10 per second, takes 7 of 10 damage (100
            // to 93) and has 200 maximum stamina.
            Assert.Equal((20f, 93f, 200f), Sample(world, world.Game.playerController.gameObject));
            Assert.Equal((10f, 90f, 100f), Sample(world, other));
            NewGame(world, false);
            Assert.Equal((10f, 90f, 100f), Sample(world, world.Game.playerController.gameObject));
        }

        /// <summary>Stamina regained in one second from empty, health after 10 damage, maximum stamina.</summary>
        private static (float, float, float) Sample(World world, GameObject body)
        {
            Stamina stamina = body.GetComponent<Stamina>();
            Health health = body.GetComponent<Health>();
            // Empty stamina and full health, one 1-second frame of regeneration, then 10 damage.
            stamina.value = 0f;
            health.value = 100f;
            world.Frames(1, 1f);
            health.TakeDamage(10f);
            return (stamina.value, health.value, stamina.Max);
        }

        [Fact]
        public void RunSelectionStates()
        {
            RunSelection selection = new RunSelection();
            // Entering a scene before Arm leaves no fresh scene.
            selection.EnterScene();
            Assert.False(selection.FreshScene);
            selection.Arm(true);
            // Once armed, the starter cannot be marked applied until a scene has been entered.
            Assert.False(selection.MarkStarterApplied());
            selection.EnterScene();
            // In the armed fresh scene 10000 becomes 30000. MarkStarterApplied and ConsumeFreshRun
            // each succeed once, and once the run is consumed the money is no longer raised.
            Assert.Equal(30_000L, selection.StartingMoney(10_000L));
            Assert.True(selection.MarkStarterApplied());
            Assert.False(selection.MarkStarterApplied());
            Assert.True(selection.ConsumeFreshRun());
            Assert.False(selection.ConsumeFreshRun());
            Assert.Equal(10_000L, selection.StartingMoney(10_000L));
        }

        [Fact]
        public void RunStoreChecksIdentityAndContent()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            RunStore store = new RunStore(folder);
            // An empty id and an unknown id are both absent, and adding the same id twice is
            // accepted.
            Assert.False(store.Contains(""));
            Assert.False(store.Contains("abc"));
            store.AddNewRun("abc");
            store.AddNewRun("abc");
            Assert.True(store.Contains("abc"));
            // A 201-character id is rejected.
            Assert.Throws<ArgumentException>(() => store.AddNewRun(new string('x', 201)));
            string marker = Directory.GetFiles(folder).Single();
            // A marker without its trailing newline is no longer recognised: Contains turns false
            // and adding the id again throws InvalidDataException.
            File.WriteAllText(marker, "GangLand/1\nabc");
            Assert.False(store.Contains("abc"));
            Assert.Throws<InvalidDataException>(() => store.AddNewRun("abc"));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SuppliesReplacedAndScaleLeavesNonPositiveNumbers()
        {
            string[] kit = { "knife", StarterSupplies.Requested[0].Id, null };
            // The requested supply already in the kit is dropped, the other entries (null
            // included) stay in order, and the full requested list is appended.
            var result = StarterSupplies.Replace(kit, id => id, supply => supply.Id);
            Assert.Equal(new[] { "knife", null }.Concat(StarterSupplies.Requested.Select(s => s.Id)), result);
            // Scale multiplies positive values only: zero, negatives and NaN come back unchanged,
            // and infinity stays infinite.
            Assert.Equal(6f, Rules.Scale(3f, 2f));
            Assert.Equal(0f, Rules.Scale(0f, 2f));
            Assert.Equal(-5f, Rules.Scale(-5f, 2f));
            Assert.Equal(float.PositiveInfinity, Rules.Scale(float.PositiveInfinity, 2f));
            Assert.True(float.IsNaN(Rules.Scale(float.NaN, 2f)));
        }
    }
}
