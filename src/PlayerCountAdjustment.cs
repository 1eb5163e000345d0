/*
 * Hooks the getter of Run.participatingPlayerCount, so that every read passes through Adjust,
 * which adds the configured offset. Enable creates the hook and Disable disposes it. When
 * ShareSuite is enabled, both also turn its multiplayer hook on or off.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;

namespace ServerSideTweaks
{
    // Adds or removes a number from how many players the game thinks are in a run.
    public static class PlayerCountAdjustment
    {
        private static Hook participatingPlayerCountHook;

        public static void Enable()
        {
            participatingPlayerCountHook = new Hook(
                typeof(Run).GetProperty(nameof(Run.participatingPlayerCount)).GetGetMethod(),
                typeof(PlayerCountAdjustment).GetMethod(nameof(Run_get_participatingPlayerCount), BindingFlags.NonPublic | BindingFlags.Static)
            );

            if (ModCompatibilityShareSuite.enabled)
            {
                ModCompatibilityShareSuite.HookIsMultiplayer();
            }
        }

        public static void Disable()
        {
            participatingPlayerCountHook?.Dispose();
            participatingPlayerCountHook = null;

            if (ModCompatibilityShareSuite.enabled)
            {
                ModCompatibilityShareSuite.UnhookIsMultiplayer();
            }
        }

        // Kept to one player at the least.
        public static int Adjust(int players)
        {
            // E.g. with 3 players, an adjustment of 2 gives 5 and an adjustment of -5 gives max(1,
            // -2) = 1.
            var adjustment = BepConfig.PlayerCountAdjustment.Value;

            // Off, or no adjustment, returns the count unchanged.
            if (!BepConfig.Enabled.Value || adjustment == 0)
            {
                return players;
            }

            return Mathf.Max(1, players + adjustment);
        }

        private static int Run_get_participatingPlayerCount(Func<Run, int> orig, Run self)
        {
            // Runs the game's getter first, then adjusts its result.
            return Adjust(orig(self));
        }
    }
}
