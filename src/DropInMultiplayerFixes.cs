/*
 * Changes DropInMultiplayer, found by reflection in the given assembly, and the game's own
 * survivor choice. Each of the three changes is patched only when its target is found, and a
 * missing target only logs a warning. Catch up items are refused while no stage has been cleared
 * and the latest scene is the bazaar. For the survivor change, a body start listener records each
 * player's first body index and which masters have spawned, and the SetBodyPrefabToPreference
 * prefix later reads that record. join_as answers with a message instead of running when its
 * target already has a master.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ServerSideTweaks
{
    // Fixes for DropInMultiplayer: no catch up items while the run is in the starting Bazaar,
    // players keep the first survivor they spawned as, and join_as can't be used by a player
    // that has already joined.
    public static class DropInMultiplayerFixes
    {
        // DropInMultiplayer's own plugin guid, used to find out whether it is installed.
        public const string PluginGUID = "com.niwith.DropInMultiplayer";

        /// <summary>
        /// Keyed by user id; only the first body index seen for an id is stored, and later bodies
        /// never overwrite it until the run is destroyed.
        /// </summary>
        private static readonly Dictionary<NetworkUserId, BodyIndex> firstSurvivors = new Dictionary<NetworkUserId, BodyIndex>();
        /// <summary>
        /// Masters that have started at least one body on the server; once a master is in here, the
        /// preference prefix skips the game's method.
        /// </summary>
        private static readonly HashSet<CharacterMaster> spawnedMasters = new HashSet<CharacterMaster>();
        /// <summary>
        /// Kept in a field because the JoinAs prefix invokes it at call time; that prefix is only
        /// patched when this was found.
        /// </summary>
        private static MethodInfo getNetUserFromString;

        public static void Apply(Harmony harmony, Assembly assembly)
        {
            // Each lookup is checked before its own patch, so a missing method turns off only that
            // one change.
            var dropInType = assembly.GetType("DropInMultiplayer.DropInMultiplayer");
            var giveCatchUpItems = AccessTools.Method(dropInType, "GiveCatchUpItems", new[] { typeof(NetworkUser) });
            var joinAs = AccessTools.Method(dropInType, "JoinAs", new[] { typeof(NetworkUser), typeof(string[]) });
            getNetUserFromString = AccessTools.Method(dropInType, "GetNetUserFromString", new[] { typeof(string) });

            if (giveCatchUpItems != null)
            {
                harmony.Patch(giveCatchUpItems, prefix: new HarmonyMethod(typeof(DropInMultiplayerFixes), nameof(GiveCatchUpItems)));
            }
            else
            {
                Log.LogWarning("Couldn't find DropInMultiplayer's catch up items, they stay as they are.");
            }

            var setBodyPreference = AccessTools.Method(typeof(PlayerCharacterMasterController), nameof(PlayerCharacterMasterController.SetBodyPrefabToPreference));
            if (setBodyPreference != null)
            {
                harmony.Patch(setBodyPreference, prefix: new HarmonyMethod(typeof(DropInMultiplayerFixes), nameof(SetBodyPrefabToPreference)));
                // The listeners are added only together with the prefix, since only the prefix
                // reads what they record.
                Run.onRunDestroyGlobal += _ =>
                {
                    // Without this, a new run would reuse the last run's first survivors and treat
                    // their masters as already spawned.
                    firstSurvivors.Clear();
                    spawnedMasters.Clear();
                };
                CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
            }
            else
            {
                Log.LogWarning("Couldn't find where the game applies a player's survivor choice, players can still swap survivors.");
            }

            if (joinAs != null && getNetUserFromString != null)
            {
                harmony.Patch(joinAs, prefix: new HarmonyMethod(typeof(DropInMultiplayerFixes), nameof(JoinAs)));
            }
            else
            {
                Log.LogWarning("Couldn't find DropInMultiplayer's join_as, it stays as it is.");
            }
        }

        // Blocks the catch up items for every player while the run is still in the starting Bazaar.
        private static bool GiveCatchUpItems(NetworkUser player)
        {
            // Returning false skips DropInMultiplayer's method, so the player gets no catch up
            // items.
            if (BepConfig.NoCatchUpItemsInStartingBazaar.Value && IsStartingBazaar())
            {
                Log.LogInfo($"No catch up items for {(player ? player.userName : "a player")}, the run is still in the starting Bazaar.");
                return false;
            }

            return true;
        }

        private static bool IsStartingBazaar()
        {
            var sceneDef = SceneCatalog.mostRecentSceneDef;
            // A stage clear count of 0 with base scene name "bazaar" is a bazaar reached before
            // any stage is cleared; a later bazaar visit has a count of 1 or more and gets items
            // as usual.
            return Run.instance != null && Run.instance.stageClearCount == 0 && sceneDef != null && sceneDef.baseSceneName == "bazaar";
        }

        private static void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            var master = body.master;
            var networkUser = master != null && master.playerCharacterMasterController != null ? master.playerCharacterMasterController.networkUser : null;

            // Only player bodies on the server are recorded; monster bodies and client copies are
            // ignored.
            if (!NetworkServer.active || networkUser == null)
            {
                return;
            }

            spawnedMasters.Add(master);
            if (!firstSurvivors.ContainsKey(networkUser.id))
            {
                firstSurvivors[networkUser.id] = body.bodyIndex;
            }
        }

        // Makes SetBodyPrefabToPreference only apply the player's first survivor, and nothing
        // once that player's master has spawned a body.
        private static bool SetBodyPrefabToPreference(PlayerCharacterMasterController __instance)
        {
            var networkUser = __instance.networkUser;
            var master = __instance.master;

            // Returning true lets the game apply the preference as usual, e.g. for a player whose
            // first body hasn't started yet.
            if (!BepConfig.KeepFirstSurvivor.Value || !NetworkServer.active || networkUser == null || master == null || !firstSurvivors.TryGetValue(networkUser.id, out var firstSurvivor))
            {
                return true;
            }

            // After this master has spawned a body, the game's method is skipped and the current
            // body stays.
            if (spawnedMasters.Contains(master))
            {
                return false;
            }

            var bodyPrefab = BodyCatalog.GetBodyPrefab(firstSurvivor);
            // An index with no prefab falls back to the game's own choice.
            if (bodyPrefab == null)
            {
                return true;
            }

            // Applies the stored first survivor in place of the preference, and false skips the
            // game's method.
            master.PushBodyHandlingConfig(new BodyHandlingConfig(firstSurvivor, (BodyHandlingPresetIndex) 1), bodyPrefab, reset: false);
            return false;
        }

        // Stops join_as for a player that already has a master in the run.
        private static bool JoinAs(NetworkUser sender, string[] args, ref string __result)
        {
            // Only the one and two argument forms are checked; any other form goes to
            // DropInMultiplayer as it is.
            if (!BepConfig.JoinAsOnlyOnce.Value || args == null || (args.Length != 1 && args.Length != 2))
            {
                return true;
            }

            NetworkUser target;
            try
            {
                // With one argument the sender is the target; with two, the second argument names
                // the player.
                target = args.Length == 1 ? sender : (NetworkUser) getNetUserFromString.Invoke(null, new object[] { args[1] });
            }
            catch (System.Exception e)
            {
                Log.LogWarning("Couldn't look up the player for join_as: " + e.Message);
                // If the lookup throws, join_as runs as usual.
                return true;
            }

            if (target == null || target.master == null)
            {
                // A target with no master hasn't joined yet, so join_as runs.
                return true;
            }

            // __result becomes the command's reply, and false skips DropInMultiplayer's join_as.
            __result = target.userName + " has already joined the run.";
            return false;
        }
    }
}
