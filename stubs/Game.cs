// Stand-in for the game, Risk of Rain 2: the types and members that the plugin and the mods reach,
// each doing the plain part of its work. Hooked or patched methods are NoInlining, so that the JIT
// can't inline them past the detour.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Navigation;
using UnityEngine;

namespace RoR2
{
    public class Run : MonoBehaviour
    {
        public static Run instance;
        public int stageClearCount;

        public static event Action<Run> onRunDestroyGlobal;

        public int participatingPlayerCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => PlayerCharacterMasterController.instances.Count;
        }

        // The master of a player who joins, with the body of their survivor choice.
        public CharacterMaster SetupUserCharacterMaster(NetworkUser user)
        {
            var masterObject = new GameObject(user.userName);
            masterObject.AddComponent<Inventory>();
            var master = masterObject.AddComponent<CharacterMaster>();
            masterObject.AddComponent<PlayerCharacterMasterController>().networkUser = user;
            master.playerCharacterMasterController.SetBodyPrefabToPreference();
            return master;
        }

        private void OnEnable() => instance = this;

        private void OnDestroy() => onRunDestroyGlobal?.Invoke(this);
    }

    public class InfiniteTowerRun : Run
    {
        public int waveIndex;
    }

    public class SceneDef
    {
        public string baseSceneName;
    }

    public static class SceneCatalog
    {
        // Set by the host when a scene loads.
        public static SceneDef mostRecentSceneDef;
    }

    public struct NetworkUserId
    {
        public ulong value;
    }

    public class NetworkUser : MonoBehaviour
    {
        public static readonly List<NetworkUser> readOnlyInstancesList = new List<NetworkUser>();
        public string userName;
        public NetworkUserId id;
        public BodyIndex bodyIndexPreference;

        // The newest master of this user's.
        public CharacterMaster master => PlayerCharacterMasterController.instances.FindLast(p => p.networkUser == this)?.master;

        // A new survivor choice goes to the player's master, as the game does when it changes.
        public void SetBodyPreference(BodyIndex newBodyIndexPreference)
        {
            bodyIndexPreference = newBodyIndexPreference;
            master?.playerCharacterMasterController.SetBodyPrefabToPreference();
        }

        private void OnEnable()
        {
            readOnlyInstancesList.Add(this);
            // Ids here are the count of users so far, so they repeat once the list is cleared,
            // whereas the game takes a user's id from their platform account.
            id.value = (ulong) readOnlyInstancesList.Count;
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();
        public NetworkUser networkUser;

        public CharacterMaster master => GetComponent<CharacterMaster>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBodyPrefabToPreference() => master.bodyPrefab = BodyCatalog.GetBodyPrefab(networkUser.bodyIndexPreference);

        private void OnEnable() => instances.Add(this);
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public uint money;

        public Inventory inventory => GetComponent<Inventory>();

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public void PushBodyHandlingConfig(BodyHandlingConfig config, GameObject bodyPrefab, bool reset) => this.bodyPrefab = bodyPrefab;

        // The body starts once it is set up, as Unity's Start runs before its first frame.
        public CharacterBody SpawnBody()
        {
            var body = new GameObject(bodyPrefab.name).AddComponent<CharacterBody>();
            body.master = this;
            body.bodyIndex = bodyPrefab.GetComponent<CharacterBody>().bodyIndex;
            body.Start();
            return body;
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public enum PickupClass
        {
            Item,
            Metal
        }

        public CharacterMaster master;
        public BodyIndex bodyIndex = BodyIndex.None;

        public static event Action<CharacterBody> onBodyStartGlobal;

        public Inventory inventory => master ? master.inventory : null;

        public bool isPlayerControlled => master && master.playerCharacterMasterController;

        public void Start() => onBodyStartGlobal?.Invoke(this);

        // Runs the pickup effects of items, which the stand-in's items don't have.
        public void OnPickup(PickupClass pickupClass)
        {
        }
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> itemStacks = new Dictionary<ItemIndex, int>();

        public int GetItemCount(ItemIndex itemIndex) => itemStacks.GetValueOrDefault(itemIndex);

        public void GiveItem(ItemIndex itemIndex, int count = 1) => itemStacks[itemIndex] = GetItemCount(itemIndex) + count;

        public void RemoveItem(ItemIndex itemIndex) => itemStacks[itemIndex] = GetItemCount(itemIndex) - 1;
    }

    public enum BodyIndex
    {
        None = -1
    }

    public enum BodyHandlingPresetIndex
    {
    }

    public struct BodyHandlingConfig
    {
        public BodyHandlingConfig(BodyIndex bodyIndex, BodyHandlingPresetIndex presetIndex)
        {
        }
    }

    // A few survivors' bodies, each body index its place in the list.
    public static class BodyCatalog
    {
        private static readonly string[] bodyNames = { "CommandoBody", "HuntressBody", "MageBody" };

        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex) Array.IndexOf(bodyNames, bodyName);

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex)
        {
            if (bodyIndex < 0 || (int) bodyIndex >= bodyNames.Length)
            {
                return null;
            }

            // A new object is built on every call here, while the game hands back the one prefab
            // it loaded for that index.
            var prefab = new GameObject(bodyNames[(int) bodyIndex]);
            prefab.AddComponent<CharacterBody>().bodyIndex = bodyIndex;
            return prefab;
        }
    }

    public class DamageReport
    {
        public CharacterBody victimBody;
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
    }

    public class HealthComponent : MonoBehaviour
    {
        public CharacterBody body;
    }

    public class AffixAurelioniteBehavior : MonoBehaviour
    {
        // The Gilded elite's hit takes the victim's gold.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnServerDamageDealt(DamageReport damageReport) => damageReport.victimBody.master.money = 0;
    }

    public enum HullMask
    {
        Human = 1
    }

    // The stand-in draws from System.Random.
    public class Xoroshiro128Plus
    {
        private readonly System.Random random;

        /// <summary>
        /// Only the low 32 bits of the seed reach System.Random here, whereas the game's generator
        /// runs xoroshiro128+ on the whole 64-bit seed.
        /// </summary>
        public Xoroshiro128Plus(ulong seed) => random = new System.Random((int) seed);

        public int RangeInt(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }

    public static class Util
    {
        public static void ShuffleList<T>(List<T> list, Xoroshiro128Plus rng)
        {
            for (var i = list.Count - 1; i > 0; i--)
            {
                var j = rng.RangeInt(0, i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        /// <summary>
        /// The new state is neither kept nor is any earlier state exited here, whereas the game's
        /// state machine exits its current state and then keeps the new one as current.
        /// </summary>
        public void SetState(EntityStates.EntityState newState)
        {
            newState.outer = this;
            newState.OnEnter();
        }
    }

    public enum ItemIndex
    {
        None = -1
    }

    // In the stand-in's catalog, pickup i holds item i.
    public record struct PickupIndex(int value);

    public record struct UniquePickup(PickupIndex pickupIndex, bool isTempItem = false);

    public class PickupDef
    {
        public struct GrantContext
        {
            public CharacterBody body;
            public Vector3 position;
            public Quaternion rotation;
            public UniquePickup uniquePickup;
            public bool shouldNotify;
            public UniquePickup pickup;
        }

        public delegate void AttemptGrantDelegate(ref GrantContext context);

        public ItemIndex itemIndex;
        public AttemptGrantDelegate attemptGrant;
    }

    public static class PickupCatalog
    {
        /// <summary>
        /// A new PickupDef is built on each call here, whereas the game's catalog returns the def
        /// it built for that index at load.
        /// </summary>
        public static PickupDef GetPickupDef(PickupIndex pickupIndex)
        {
            var itemIndex = (ItemIndex) pickupIndex.value;
            return new PickupDef
            {
                itemIndex = itemIndex,
                attemptGrant = (ref PickupDef.GrantContext context) =>
                {
                    context.body.inventory.GiveItem(itemIndex);
                    context.shouldNotify = true;
                    context.pickup = context.uniquePickup;
                }
            };
        }
    }

    public static class GenericPickupController
    {
        // Tells the clients, which the stand-in doesn't have.
        public static void SendPickupMessage(CharacterMaster master, UniquePickup pickup)
        {
        }
    }

    public static class PickupDropletController
    {
        // What has been dropped in the world.
        public static readonly List<UniquePickup> droplets = new List<UniquePickup>();

        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position) => droplets.Add(pickup);
    }

    public class Interactor : MonoBehaviour
    {
    }

    public class ScrapperController : MonoBehaviour
    {
        public List<UniquePickup> pickupPrintQueue = new List<UniquePickup>();
        private Interactor interactor;

        public void AssignPotentialInteractor(Interactor potentialInteractor) => interactor = potentialInteractor;

        // Takes the item from the interacting body and queues its scrap. The stand-in's items come
        // in tiers of ten, the first of each being that tier's scrap.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginScrapping_UniquePickup(UniquePickup pickupToTake)
        {
            var itemIndex = PickupCatalog.GetPickupDef(pickupToTake.pickupIndex).itemIndex;
            interactor.GetComponent<CharacterBody>().inventory.RemoveItem(itemIndex);
            pickupPrintQueue.Add(new UniquePickup(new PickupIndex((int) itemIndex / 10 * 10)));
        }

        public bool IsRewardPickupQueueEmpty() => pickupPrintQueue.Count == 0;

        public void PopRewardPickupQueue() => pickupPrintQueue.RemoveAt(0);

        // An effect that only clients see.
        public static void CreateItemTakenOrb(Vector3 effectOrigin, GameObject targetObject, ItemIndex itemIndex)
        {
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ChildLocator : MonoBehaviour
    {
        public List<Transform> children = new List<Transform>();

        public Transform FindChild(string childName) => children.Find(child => child.gameObject.name == childName);
    }
}

namespace RoR2.Navigation
{
    [Flags]
    public enum NodeFlags
    {
        None = 0,
        TeleporterOK = 2
    }

    public class NodeGraph
    {
        public record struct NodeIndex(int nodeIndex);

        public struct Node
        {
            public Vector3 position;
            public NodeFlags flags;
            public HullMask forbiddenHulls;
        }

        public Node[] nodes;

        // The nodes from minRange to maxRange away that have the required flags, no forbidden one,
        // and room for the hull. The stand-in has no ceilings for preventOverhead to look at.
        public List<NodeIndex> FindNodesInRangeWithFlagConditions(Vector3 position, float minRange, float maxRange, HullMask hullMask, NodeFlags requiredFlags, NodeFlags forbiddenFlags, bool preventOverhead)
        {
            var found = new List<NodeIndex>();
            for (var i = 0; i < nodes.Length; i++)
            {
                var distance = Vector3.Distance(nodes[i].position, position);
                if (distance >= minRange && distance <= maxRange && (nodes[i].flags & requiredFlags) == requiredFlags && (nodes[i].flags & forbiddenFlags) == 0 && (nodes[i].forbiddenHulls & hullMask) == 0)
                {
                    found.Add(new NodeIndex(i));
                }
            }
            return found;
        }
    }
}

namespace RoR2.Projectile
{
    public class ProjectileKnockOutGold : MonoBehaviour
    {
        // Knocks the victim's gold out.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KnockGoldFromVictim(HurtBox hurtbox) => hurtbox.healthComponent.body.master.money = 0;
    }
}

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;

        public Transform transform => outer.transform;

        public virtual void OnEnter()
        {
        }
    }
}

namespace EntityStates.InfiniteTowerSafeWard
{
    public class Travelling : EntityState
    {
        public float travelSpeed;
        public float minDistanceToNewLocation = 15f;
        public NodeGraph groundNodeGraph;
        public Xoroshiro128Plus rng = new Xoroshiro128Plus(0);
        public List<NodeGraph.NodeIndex> potentialEndNodes;

        // The ward's usual speed, and its usual end nodes: any up to 50 away.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            travelSpeed = 3f;
            potentialEndNodes = groundNodeGraph.FindNodesInRangeWithFlagConditions(transform.position, minDistanceToNewLocation, 50f, HullMask.Human, NodeFlags.None, NodeFlags.None, false);
        }
    }
}

namespace EntityStates.Scrapper
{
    public class ScrappingToIdle : EntityState
    {
        public static string muzzleString = "Muzzle";
        private bool foundValidScrap;

        // Drops the first reward in the queue.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            var scrapperController = outer.GetComponent<ScrapperController>();
            foundValidScrap = !scrapperController.IsRewardPickupQueueEmpty();
            if (foundValidScrap)
            {
                PickupDropletController.CreatePickupDroplet(scrapperController.pickupPrintQueue[0], transform.position);
                scrapperController.PopRewardPickupQueue();
            }
        }
    }
}
