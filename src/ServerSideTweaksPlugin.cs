/*
 * A BepInEx plugin whose Awake binds the options, sets up the ward tweak and patches BiggerBazaar
 * and DropInMultiplayer only when they are loaded. OnEnable and OnDisable switch the four game
 * tweaks on and off together, so they follow the plugin's active state. Unity runs Awake before
 * the first OnEnable, so the options exist by the time the tweaks are enabled.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace ServerSideTweaks
{
    // The mods it works with are soft dependencies, so they load first when they are installed.
    [BepInPlugin(PluginGUID, "ServerSideTweaks", "1.0.0")]
    [BepInDependency(BiggerBazaarFixes.PluginGUID, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(DropInMultiplayerFixes.PluginGUID, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.KingEnderBrine.ProperSave", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ModCompatibilityShareSuite.PluginGUID, BepInDependency.DependencyFlags.SoftDependency)]
    public class ServerSideTweaksPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "ServerSideTweaks";

        private void Awake()
        {
            Log.source = Logger;
            BepConfig.Bind(Config);
            FastSimulacrumVrab.Setup();

            // The fixes patch the installed mod's own assembly.
            var harmony = new Harmony(PluginGUID);
            // A soft dependency only orders loading and doesn't require the mod, so TryGetValue
            // leaves a fix unapplied when its mod is absent.
            if (Chainloader.PluginInfos.TryGetValue(BiggerBazaarFixes.PluginGUID, out var biggerBazaar))
            {
                // The assembly is taken from the loaded plugin instance, since the patches target
                // types inside that mod.
                BiggerBazaarFixes.Apply(harmony, biggerBazaar.Instance.GetType().Assembly);
            }
            if (Chainloader.PluginInfos.TryGetValue(DropInMultiplayerFixes.PluginGUID, out var dropInMultiplayer))
            {
                DropInMultiplayerFixes.Apply(harmony, dropInMultiplayer.Instance.GetType().Assembly);
            }
        }

        private void OnEnable()
        {
            // Deactivating the plugin's object runs OnDisable and reactivating it runs this again,
            // which the tests use to see the game's own player count come back.
            FastSimulacrumVrab.Enable();
            GildedGold.Enable();
            PlayerCountAdjustment.Enable();
            ScrapperToInventory.Enable();
        }

        private void OnDisable()
        {
            FastSimulacrumVrab.Disable();
            GildedGold.Disable();
            PlayerCountAdjustment.Disable();
            ScrapperToInventory.Disable();
        }
    }
}
