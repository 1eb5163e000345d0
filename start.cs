// The start: BepInEx's part on the stand-ins. The mods load, then the plugin; a player joins in
// the starting Bazaar, and the plugin is disabled at the end.
#:project src/ServerSideTweaks.csproj
#:property PublishAot=false
using BepInEx.Bootstrap;
using RoR2;
using ServerSideTweaks;
using UnityEngine;
using UnityEngine.Networking;

NetworkServer.active = true;
Chainloader.Start(typeof(ProperSave.ProperSavePlugin), typeof(ShareSuite.ShareSuitePlugin), typeof(BiggerBazaar.BiggerBazaarPlugin), typeof(DropInMultiplayer.DropInMultiplayer), typeof(ServerSideTweaksPlugin));

new GameObject("Run").AddComponent<Run>();
SceneCatalog.mostRecentSceneDef = new SceneDef { baseSceneName = "bazaar" };
var player = new GameObject("Player").AddComponent<NetworkUser>();
player.userName = "Player";
var dropIn = (DropInMultiplayer.DropInMultiplayer) Chainloader.PluginInfos[DropInMultiplayerFixes.PluginGUID].Instance;
System.Console.WriteLine(dropIn.JoinAs(player, new[] { "CommandoBody" }));
Chainloader.PluginInfos[ServerSideTweaksPlugin.PluginGUID].Instance.gameObject.SetActive(false);
