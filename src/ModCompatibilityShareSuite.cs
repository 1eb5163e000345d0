using System;
using System.Reflection;
using BepInEx.Bootstrap;
using MonoMod.RuntimeDetour;
using RoR2;
using ShareSuite;

namespace ServerSideTweaks
{
    // ShareSuite shares items only in multiplayer, by its own count of the players, so this makes
    // that check follow the count as PlayerCountAdjustment adjusts it.
    public static class ModCompatibilityShareSuite
    {
        // ShareSuite's own plugin guid, used to find out whether it is installed.
        public const string PluginGUID = "com.funkfrog_sipondo.sharesuite";

        private static bool? _enabled;
        private static Hook isMultiplayerHook;

        public static bool enabled
        {
            get
            {
                // Cached on first read, so the plugin list is only looked up once.
                _enabled ??= Chainloader.PluginInfos.ContainsKey(PluginGUID);
                return _enabled.Value;
            }
        }

        public static void HookIsMultiplayer()
        {
            isMultiplayerHook = new Hook(
                typeof(GeneralHooks).GetMethod(nameof(GeneralHooks.IsMultiplayer)),
                typeof(ModCompatibilityShareSuite).GetMethod(nameof(GeneralHooks_IsMultiplayer), BindingFlags.NonPublic | BindingFlags.Static)
            );
        }

        public static void UnhookIsMultiplayer()
        {
            isMultiplayerHook?.Dispose();
            isMultiplayerHook = null;
        }

        private static bool GeneralHooks_IsMultiplayer(Func<bool> orig)
        {
            return PlayerCountAdjustment.Adjust(PlayerCharacterMasterController.instances.Count) > 1;
        }
    }
}
