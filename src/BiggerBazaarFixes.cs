using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace ServerSideTweaks
{
    // Bigger Bazaar keeps its own list of players. A player that isn't in that list can't open its
    // chests, so this adds an entry, with a zero count, for any player it is asked about and
    // doesn't know yet.
    public static class BiggerBazaarFixes
    {
        // Bigger Bazaar's own plugin guid, used to find out whether it is installed.
        public const string PluginGUID = "com.MagnusMagnuson.BiggerBazaar";

        private static FieldInfo bazaarPlayers;
        private static Type bazaarPlayerType;
        private static FieldInfo playerNetworkUser;

        public static void Apply(Harmony harmony, Assembly assembly)
        {
            var bazaarType = assembly.GetType("BiggerBazaar.Bazaar");
            bazaarPlayerType = assembly.GetType("BiggerBazaar.BazaarPlayer");
            var getBazaarPlayer = AccessTools.Method(bazaarType, "GetBazaarPlayer", new[] { typeof(NetworkUser) });
            bazaarPlayers = AccessTools.Field(bazaarType, "bazaarPlayers");
            playerNetworkUser = AccessTools.Field(bazaarPlayerType, "networkUser");

            // The prefix builds entries through the (NetworkUser, uint) constructor and reads the
            // list and the networkUser field without null checks. So every one of them is required
            // here, and a missing one leaves Bigger Bazaar unpatched.
            if (getBazaarPlayer == null || bazaarPlayers == null || playerNetworkUser == null || AccessTools.Constructor(bazaarPlayerType, new[] { typeof(NetworkUser), typeof(uint) }) == null)
            {
                Log.LogWarning("Couldn't find BiggerBazaar's players, late joiners still can't open its chests.");
                return;
            }

            harmony.Patch(getBazaarPlayer, prefix: new HarmonyMethod(typeof(BiggerBazaarFixes), nameof(GetBazaarPlayer)));
        }

        // Runs before Bigger Bazaar's own GetBazaarPlayer, so the player is added to the list
        // when it is looked up.
        private static void GetBazaarPlayer(object __instance, NetworkUser networkUser)
        {
            // If the list field isn't an IList, nothing is added and Bigger Bazaar's own lookup
            // runs as it would without this prefix.
            if (!BepConfig.BazaarChestsForLateJoiners.Value || networkUser == null || !(bazaarPlayers.GetValue(__instance) is System.Collections.IList entries))
            {
                return;
            }

            foreach (var entry in entries)
            {
                // Null entries are skipped. A match is by reference on the NetworkUser, so a known
                // player never gets a second entry.
                if (entry != null && (NetworkUser) playerNetworkUser.GetValue(entry) == networkUser)
                {
                    return;
                }
            }

            // The literal is a uint so it binds to the constructor checked in Apply.
            entries.Add(Activator.CreateInstance(bazaarPlayerType, networkUser, 0u));
        }
    }
}
