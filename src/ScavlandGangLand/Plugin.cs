/*
 * Turns a new game into a GangLand run when the player picks it, and applies GangLand's player
 * rules while such a run is active. The toggle in RuntimeWindow is read when a new game loads and
 * arms the shared static Selection. The opening save then swaps the native opening money through
 * Amount, and its postfix consumes the selection and records the run id in the RunStore. Loading a
 * save sets MarkedRun from that store, and Active, built from the selection and MarkedRun, gates
 * damage and stamina scaling for the player. Initialize must run before any patched method fires,
 * because the patches dereference Plugin.Live.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using Backend.SaveSystem;
using HarmonyLib;
using UnityEngine;
using static ScavlandGangLand.RuntimeWindow;

namespace ScavlandGangLand {
    // Replaces the native opening money inside SaveDataAt, so GangLand's coin is already
    // in place before the wallet reset and serialization.
    [HarmonyPatch(typeof(PlayerMoneySaver), nameof(PlayerMoneySaver.SaveDataAt))]
    static class OpeningMoneyPatch {
        /// <summary>
        /// A null context counts as not a new game, so OpeningWallet is told GangLand applies only
        /// for a new game while Active holds. The log fires only when the amount really changes.
        /// </summary>
        internal static int Amount(int native, SaveContext context) {
            var newGame = context != null && context.NewGame;
            var amount = OpeningWallet.Amount(native, newGame, newGame && Plugin.Active);
            if (newGame && Plugin.Live != null && amount != native)
                Plugin.Live.Logger.LogInfo("GangLand opening SAVE money=" + amount + "; replacing native " + native +
                    " before wallet reset and serialization.");
            return amount;
        }
        /// <summary>
        /// Each ldc.i4 10000 is kept, and after it arg1 and a call to Amount are emitted. Amount
        /// pops the 10000 and the context and leaves its own result where the constant was.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            var replaced = 0;
            foreach (var instruction in instructions) {
                yield return instruction;
                if (instruction.opcode == OpCodes.Ldc_I4 &&
                    object.Equals(instruction.operand, 10000)) {
                    replaced++;
                    // SaveDataAt(SaveContext, ...): arg1 is the save context.
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(OpeningMoneyPatch), "Amount"));
                }
            }
            // Any count other than one aborts the patch instead of rewriting the wrong constant or
            // none. Because of the lazy yield, this only throws once Harmony has read every
            // instruction.
            if (replaced != 1) throw new InvalidOperationException("Native opening-save money default changed.");
        }
    }
    // GangLand's component: the director adds it to its own object, hands it its logger with
    // Initialize and calls Shutdown when it unloads.
    sealed class Plugin : MonoBehaviour {
        internal static Plugin Live;
        internal static readonly RunSelection Selection = new RunSelection();
        // Set when the current run's opening save wrote its marker, or a loaded run's marker holds.
        internal bool MarkedRun;
        internal ManualLogSource Logger { get; private set; }
        internal RunStore Store { get; private set; }
        Harmony harmony;
        /// <summary>
        /// Holds during the fresh scene of an armed new game, or for any run whose marker is set.
        /// </summary>
        internal static bool Active => Live != null && (Selection.FreshScene || Live.MarkedRun);
        internal void Initialize(ManualLogSource logger) {
            Logger = logger;
            // Run markers persist in a GangLand folder under BepInEx's config path, so they
            // survive restarts.
            Store = new RunStore(System.IO.Path.Combine(Paths.ConfigPath, "GangLand"));
            Live = this;
            harmony = new Harmony("com.brivolor.gangland");
            harmony.PatchAll(typeof(Plugin).Assembly);
            // Adds the window to the same object, so it lives and dies with this component.
            gameObject.AddComponent<RuntimeWindow>();
        }
        internal void Shutdown() {
            if (harmony != null) harmony.UnpatchSelf();
            // A newer instance that already took over Live stays registered.
            if (Live == this) Live = null;
        }
        internal static float Regen(float value, Stamina stamina)
            => Active && IsPlayer(stamina) ? Rules.Scale(value, Rules.Regen) : value;
        /// <summary>
        /// Counts as the player only when the same GameObject has a PlayerController, and a null
        /// part never does.
        /// </summary>
        internal static bool IsPlayer(Component part) => part != null && part.GetComponent<PlayerController>() != null;
    }
    // Where the player chooses, outside gameplay, whether the next new game is a GangLand run.
    sealed class RuntimeWindow : MonoBehaviour {
        internal static bool selected;
        void OnGUI() {
            var game = TrueSingleton<GameManager>.Instance;
            // When no GameManager exists yet, the toggle still shows.
            if (game != null && game.IsCurrentSceneGameplay) return;
            selected = GUI.Toggle(new Rect(20f, 20f, 300f, 24f), selected, "GangLand run for the next new game");
        }
    }
    // The run's flow and GangLand's rules for the player.
    [HarmonyPatch]
    static class RunPatches {
        [HarmonyPatch(typeof(GameManager), nameof(GameManager.LoadNewGame)), HarmonyPrefix]
        static void NewGame() { Plugin.Live.MarkedRun = false; Plugin.Selection.Arm(selected); }
        [HarmonyPatch(typeof(GameManager), nameof(GameManager.EnterGameplayScene)), HarmonyPostfix]
        static void EnterScene() => Plugin.Selection.EnterScene();
        // The opening save consumes the selection; a fresh run writes its marker.
        [HarmonyPatch(typeof(PlayerMoneySaver), nameof(PlayerMoneySaver.SaveDataAt)), HarmonyPostfix]
        static void OpeningSave(SaveContext context) {
            // Leaves on a null context, on a save that is not a new game, or when no armed fresh
            // run is left to consume.
            if (context == null || !context.NewGame || !Plugin.Selection.ConsumeFreshRun()) return;
            Plugin.Live.Store.AddNewRun(context.RunId);
            Plugin.Live.MarkedRun = true;
            Plugin.Live.Logger.LogInfo("GangLand run marker written for " + context.RunId + ".");
        }
        [HarmonyPatch(typeof(GameManager), nameof(GameManager.LoadGame)), HarmonyPrefix]
        static void LoadRun(SaveData save) {
            // Disarming means a pending toggle can't turn a loaded run into GangLand, so only its
            // stored marker decides.
            Plugin.Selection.Arm(false);
            Plugin.Live.MarkedRun = Plugin.Live.Store.Contains(save.RunId);
        }
        [HarmonyPatch(typeof(Health), nameof(Health.TakeDamage)), HarmonyPrefix]
        static void Damage(Health __instance, ref float damage) {
            // Scaling in the prefix changes the damage before TakeDamage applies it.
            if (Plugin.Active && Plugin.IsPlayer(__instance)) damage = Rules.Scale(damage, Rules.Damage);
        }
        [HarmonyPatch(typeof(Status), nameof(Status.Max), MethodType.Getter), HarmonyPostfix]
        static void StaminaMax(Status __instance, ref float __result) {
            // The postfix rewrites the getter's result, and only Stamina instances on the player
            // are affected.
            if (Plugin.Active && __instance is Stamina && Plugin.IsPlayer(__instance)) __result = Rules.Scale(__result, Rules.Stamina);
        }
    }
    enum StarterSupplyKind { Medical, Ammo, Repair }
}
