/*
 * Holds the plugin's options as static config entries that the tweaks and fixes read each time, so
 * a change to an entry's Value takes effect at once. Bind must run before any entry is read, since
 * until then every entry is null. Calling Bind again with another ConfigFile replaces all the
 * entries with fresh ones at their defaults, which is how the tests reset them.
 */
using BepInEx.Configuration;

namespace ServerSideTweaks
{
    // The plugin's options, bound in its config file when it wakes.
    public static class BepConfig
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> SimulacrumFastVoidCrab;
        public static ConfigEntry<bool> GildedNoGoldOutOfNothing;
        public static ConfigEntry<bool> ScrapperToInventory;
        public static ConfigEntry<int> PlayerCountAdjustment;
        public static ConfigEntry<bool> BazaarChestsForLateJoiners;
        public static ConfigEntry<bool> NoCatchUpItemsInStartingBazaar;
        public static ConfigEntry<bool> KeepFirstSurvivor;
        public static ConfigEntry<bool> JoinAsOnlyOnce;

        public static void Bind(ConfigFile config)
        {
            // The section and key pairs are what BepInEx stores in the file, so renaming one
            // leaves an existing setting behind and its default takes over.
            Enabled = config.Bind("General", "Enabled", true, "Switches the game tweaks on or off as a whole.");
            SimulacrumFastVoidCrab = config.Bind("Tweaks", "SimulacrumFastVoidCrab", true, "The Simulacrum safe ward travels faster and gets more places to move to.");
            GildedNoGoldOutOfNothing = config.Bind("Tweaks", "GildedNoGoldOutOfNothing", true, "Gilded elites' gold effects reach only player victims.");
            ScrapperToInventory = config.Bind("Tweaks", "ScrapperToInventory", true, "A scrapper gives its scrap to the player who scrapped, instead of dropping it.");
            // The sum is kept at one or more: with two players, 2 gives four and -3 gives one
            // rather than -1.
            PlayerCountAdjustment = config.Bind("Tweaks", "PlayerCountAdjustment", 0, "Added to the number of players in a run, down to one. 0 leaves it as it is.");
            BazaarChestsForLateJoiners = config.Bind("Fixes", "BazaarChestsForLateJoiners", true, "Late joiners can open Bigger Bazaar's chests.");
            NoCatchUpItemsInStartingBazaar = config.Bind("Fixes", "NoCatchUpItemsInStartingBazaar", true, "No DropInMultiplayer catch up items in the starting Bazaar.");
            KeepFirstSurvivor = config.Bind("Fixes", "KeepFirstSurvivor", true, "Players keep the first survivor they spawned as.");
            JoinAsOnlyOnce = config.Bind("Fixes", "JoinAsOnlyOnce", true, "DropInMultiplayer's join_as is refused for a player who has joined.");
        }
    }
}
