/*
 * Hooks the game's day/night flow so a scheduled midnight group holds back night clearance, the
 * tavern prompt and the end of the day until the group is spent and combat is over. The two
 * transpilers splice a gate right after the single monster-count call. The gate either keeps that
 * count or reports one living enemy. Prefixes on state changes let the plugin spawn due members
 * and allow the night transition through only once per settlement.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using SuperFantasyKingdom;

namespace NightsOfTerror;

internal static class NightGates {
    /// <summary>
    /// The inserted static call takes the count left on the stack and leaves its replacement there.
    /// Anything other than exactly one count call throws, which makes Plugin.Awake undo all
    /// patches.
    /// </summary>
    private static IEnumerable<CodeInstruction> GateClearance(IEnumerable<CodeInstruction> instructions, Func<int, int> gate) {
        var result = instructions.ToList();
        var count = typeof(CombatManager).GetMethod(nameof(CombatManager.CurrentMonstersAmount));
        var checks = result.FindAll(i => i.Calls(count));
        if (checks.Count != 1) { throw new InvalidOperationException("Expected one native night-clearance check."); }
        result.Insert(result.IndexOf(checks[0]) + 1, new CodeInstruction(OpCodes.Call, gate.Method));
        return result;
    }

    private static int CountBeforeTavern(int actual) {
        return Plugin.Active?.ForClearance(actual) ?? actual;
    }

    /// <summary>
    /// While the plugin owns today's clock and combat is not over, a zero count becomes 1, so the
    /// phase switch does not see the night as cleared.
    /// </summary>
    private static int CountBeforeNight(int actual) {
        return actual == 0 &&
               (Plugin.Active?.Owns(DaytimeManager.Instance) ?? false) &&
               !CombatManager.Instance.IsCombatOver() ?
                   1 : actual;
    }

    [HarmonyPatch(typeof(DaytimeManager), nameof(DaytimeManager.SwitchState))]
    private static class PhaseAdvance {
        /// <summary>
        /// Each phase switch first gives the plugin a chance to spawn one due reinforcement.
        /// </summary>
        private static void Prefix(DaytimeManager __instance) {
            Plugin.Active?.EveningExpired(__instance);
        }
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            return GateClearance(instructions, CountBeforeNight);
        }
    }

    [HarmonyPatch(typeof(DaytimeManager), "Update")]
    private static class TavernPrompt {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            return GateClearance(instructions, CountBeforeTavern);
        }
    }

    [HarmonyPatch(typeof(GameManager), nameof(GameManager.ChangeState))]
    private static class Survival {
        /// <summary>
        /// Returning false cancels the change; a switch to NIGHT on an owned day proceeds only once
        /// combat is over and only on the first BeginSettlement call.
        /// </summary>
        private static bool Prefix(GameState __0) =>
            __0 != GameState.NIGHT ||
            !(Plugin.Active?.Owns(DaytimeManager.Instance) ?? false) ||
            (CombatManager.Instance.IsCombatOver() && Plugin.Active.BeginSettlement());
    }

    [HarmonyPatch(typeof(GameManager), nameof(GameManager.EndDay))]
    private static class TavernEntry {
        private static bool Prefix() {
            // On an owned day, ending the day is allowed only before settlement and once combat is
            // over.
            return !(Plugin.Active?.Owns(DaytimeManager.Instance) ?? false) ||
                   (!Plugin.Active.Settled && CombatManager.Instance.IsCombatOver());
        }
    }
}
