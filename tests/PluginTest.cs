/*
 * The base class of every test. Its static constructor makes the code a server and starts the mods
 * and the plugin through Chainloader, in the order given with the plugin last. Each test's
 * constructor starts a new run and clears the static player lists. Dispose rebinds the options to
 * a new ConfigFile and makes the code a server again, so a test can change either freely.
 */
using System;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoR2;
using ServerSideTweaks;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// The tests share the game's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Loads the mods and the plugin once, as the start does; each test gets a new run and the
// plugin's default options.
public abstract class PluginTest : IDisposable
{
    static PluginTest()
    {
        NetworkServer.active = true;
        Chainloader.Start(typeof(ProperSave.ProperSavePlugin), typeof(ShareSuite.ShareSuitePlugin), typeof(BiggerBazaar.BiggerBazaarPlugin), typeof(DropInMultiplayer.DropInMultiplayer), typeof(ServerSideTweaksPlugin));
    }

    protected PluginTest()
    {
        NewRun();
        // The player lists are static, so players from earlier tests would otherwise count toward
        // participatingPlayerCount.
        PlayerCharacterMasterController.instances.Clear();
        NetworkUser.readOnlyInstancesList.Clear();
    }

    public void Dispose()
    {
        BepConfig.Bind(new ConfigFile());
        NetworkServer.active = true;
    }

    protected static void NewRun()
    {
        if (Run.instance)
        {
            // Destroying the old run raises onRunDestroyGlobal, and the new run becomes
            // Run.instance through its OnEnable.
            UnityEngine.Object.Destroy(Run.instance.gameObject);
        }
        new GameObject("Run").AddComponent<Run>();
    }

    protected static NetworkUser User(string name)
    {
        var user = new GameObject(name).AddComponent<NetworkUser>();
        user.userName = name;
        return user;
    }

    protected static CharacterBody PlayerBody(string name)
    {
        return Run.instance.SetupUserCharacterMaster(User(name)).SpawnBody();
    }
}

public class PluginTests : PluginTest
{
    [Fact]
    public void PluginLoadsWithItsDefaultsAndItsTweaksComeAndGo()
    {
        var plugin = Chainloader.PluginInfos[ServerSideTweaksPlugin.PluginGUID].Instance;
        Assert.True(BepConfig.Enabled.Value && BepConfig.SimulacrumFastVoidCrab.Value && BepConfig.JoinAsOnlyOnce.Value);
        Assert.Equal(0, BepConfig.PlayerCountAdjustment.Value);

        PlayerBody("One");
        PlayerBody("Two");
        BepConfig.PlayerCountAdjustment.Value = -1;
        Assert.Equal(1, Run.instance.participatingPlayerCount);
        Assert.False(ShareSuite.GeneralHooks.IsMultiplayer());

        // Deactivating the object runs the plugin's OnDisable, which removes the player count
        // adjustment. The finally block reactivates it even when an assertion fails, so later
        // tests still have the tweaks.
        plugin.gameObject.SetActive(false);
        try
        {
            Assert.Equal(2, Run.instance.participatingPlayerCount);
            Assert.True(ShareSuite.GeneralHooks.IsMultiplayer());
        }
        finally
        {
            plugin.gameObject.SetActive(true);
        }
    }
}
