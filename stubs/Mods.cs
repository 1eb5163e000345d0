// Stand-ins for the mods that the plugin works with: ProperSave, ShareSuite, Bigger Bazaar and
// DropInMultiplayer, each a plugin with that mod's guid and the members that the plugin reaches.
// Methods that the plugin hooks or patches are NoInlining.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using RoR2;

namespace ProperSave
{
    [BepInPlugin("com.KingEnderBrine.ProperSave", "ProperSave", "1.0.0")]
    public class ProperSavePlugin : BaseUnityPlugin
    {
    }

    public class SaveFile
    {
        private readonly Dictionary<string, object> moddedData = new Dictionary<string, object>();

        public static event Action<Dictionary<string, object>> OnGatherSaveData;

        // Saves the run: each mod puts its data in under its own key.
        public static SaveFile Save()
        {
            var saveFile = new SaveFile();
            OnGatherSaveData?.Invoke(saveFile.moddedData);
            return saveFile;
        }

        public T GetModdedData<T>(string key) => (T) moddedData[key];
    }

    public static class Loading
    {
        public static event Action<SaveFile> OnLoadingEnded;

        public static void Load(SaveFile saveFile) => OnLoadingEnded?.Invoke(saveFile);
    }
}

namespace ShareSuite
{
    [BepInPlugin("com.funkfrog_sipondo.sharesuite", "ShareSuite", "1.0.0")]
    public class ShareSuitePlugin : BaseUnityPlugin
    {
    }

    public static class GeneralHooks
    {
        // Items are shared only while this says the run has more than one player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsMultiplayer() => PlayerCharacterMasterController.instances.Count > 1;
    }
}

namespace BiggerBazaar
{
    [BepInPlugin("com.MagnusMagnuson.BiggerBazaar", "BiggerBazaar", "1.0.0")]
    public class BiggerBazaarPlugin : BaseUnityPlugin
    {
    }

    public class BazaarPlayer(NetworkUser networkUser, uint count)
    {
        public NetworkUser networkUser = networkUser;
        public uint count = count;
    }

    public class Bazaar
    {
        // Made from the players in the run when the Bazaar is set up.
        public List<BazaarPlayer> bazaarPlayers = NetworkUser.readOnlyInstancesList.Select(user => new BazaarPlayer(user, 0)).ToList();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public BazaarPlayer GetBazaarPlayer(NetworkUser networkUser) => bazaarPlayers.Find(player => player.networkUser == networkUser);

        // A chest opens only for a player that the Bazaar knows.
        public bool OpenChest(NetworkUser networkUser) => GetBazaarPlayer(networkUser) != null;
    }
}

namespace DropInMultiplayer
{
    [BepInPlugin("com.niwith.DropInMultiplayer", "DropInMultiplayer", "1.0.0")]
    public class DropInMultiplayer : BaseUnityPlugin
    {
        // The join_as command: args[0] is a survivor's body name, args[1] if given the player to
        // spawn. A player who has no master yet joins the run; one who has gets the new survivor.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string JoinAs(NetworkUser sender, string[] args)
        {
            var player = args.Length > 1 ? GetNetUserFromString(args[1]) : sender;
            var bodyPrefab = BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex(args[0]));
            if (player == null || bodyPrefab == null)
            {
                return "Couldn't find that player or survivor.";
            }

            var master = player.master;
            if (master == null)
            {
                master = Run.instance.SetupUserCharacterMaster(player);
                GiveCatchUpItems(player);
            }
            master.bodyPrefab = bodyPrefab;
            master.SpawnBody();
            return $"{player.userName} is now {args[0]}.";
        }

        // Enough items to catch up with the others: one for each stage cleared.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GiveCatchUpItems(NetworkUser player) => player.master.inventory.GiveItem(0, Run.instance.stageClearCount);

        public static NetworkUser GetNetUserFromString(string playerString) => NetworkUser.readOnlyInstancesList.Find(user => user.userName == playerString);
    }
}
