using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using Chronoscape.Combat;
using Chronoscape.Rendering;
using Backend.Core;
using Backend.Game.Messaging;
using Backend.Game.Progression;
using Backend.Game.Serializables;
using Backend.Game.Targeting;
using Backend.Game.UI.Map;
using Backend.SaveSystem;
using Backend.Scavland;
using ScavlandAIPlayer;
using HarmonyLib;
using Pathfinding;
using UnityEngine;
using static ScavlandGangLand.RuntimeWindow;

namespace ScavlandGangLand {
    // Replaces the native opening money inside SaveDataAt, so GangLand's coin is already
    // in place before the wallet reset and serialization.
    [HarmonyPatch(typeof(PlayerMoneySaver), nameof(PlayerMoneySaver.SaveDataAt))]
    static class OpeningMoneyPatch {
        internal static int Amount(int native, SaveContext context) {
            // A null context counts as not a new game.
            var newGame = context != null && context.NewGame;
            var amount = OpeningWallet.Amount(native, newGame, newGame && Plugin.Active);
            // Logs only for a new game whose amount differs from native.
            if (newGame && Plugin.Live != null && amount != native)
                Plugin.Live.Logger.LogInfo("GangLand opening SAVE money=" + amount + "; replacing native " + native +
                    " before wallet reset and serialization.");
            return amount;
        }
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
            // This check runs only after the whole body has been enumerated. Zero or several
            // matches throw, so patching fails rather than rewriting the wrong constant.
            if (replaced != 1) throw new InvalidOperationException("Native opening-save money default changed.");
        }
    }
    enum StarterSupplyKind { Medical, Ammo, Repair }
}
