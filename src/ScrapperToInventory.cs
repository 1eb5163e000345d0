/*
 * Records which player started each scrapping job at a Scrapper. When the Scrapper's
 * ScrappingToIdle state would print the next reward, that reward goes straight to the player.
 * BeginScrapping adds one owner for each entry the original put on the print queue, so the owner
 * queue stays in step with the print queue. On entering ScrappingToIdle an owner is dequeued; if
 * the feature is off or anything it needs is missing, the original runs and drops the reward as
 * usual. Otherwise the reward is popped, the rest of the queue is held back while the original
 * runs, and the item is granted with its orb and pickup message.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using EntityStates.Scrapper;
using RoR2;
using UnityEngine.Networking;

namespace ServerSideTweaks
{
    // Puts the item a Scrapper gives out after finishing a job into the inventory of the player
    // that started the scrapping, instead of dropping it.
    public static class ScrapperToInventory
    {
        // Which player started the scrapping for each pickup in the print queue, in queue order.
        private static readonly ConditionalWeakTable<ScrapperController, Queue<CharacterBody>> owners = new ConditionalWeakTable<ScrapperController, Queue<CharacterBody>>();

        /// <summary>
        /// Private fields read and written by reflection; when one isn't found, the owner is null
        /// or the original drop path is used.
        /// </summary>
        private static readonly FieldInfo interactorField = typeof(ScrapperController).GetField("interactor", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo foundValidScrapField = typeof(ScrappingToIdle).GetField("foundValidScrap", BindingFlags.Instance | BindingFlags.NonPublic);

        public static void Enable()
        {
            On.RoR2.ScrapperController.BeginScrapping_UniquePickup += ScrapperController_BeginScrapping;
            On.EntityStates.Scrapper.ScrappingToIdle.OnEnter += ScrappingToIdle_OnEnter;
        }

        public static void Disable()
        {
            On.RoR2.ScrapperController.BeginScrapping_UniquePickup -= ScrapperController_BeginScrapping;
            On.EntityStates.Scrapper.ScrappingToIdle.OnEnter -= ScrappingToIdle_OnEnter;
        }

        private static bool Active => BepConfig.Enabled.Value && BepConfig.ScrapperToInventory.Value && NetworkServer.active;

        private static void ScrapperController_BeginScrapping(On.RoR2.ScrapperController.orig_BeginScrapping_UniquePickup orig, ScrapperController self, UniquePickup pickupToTake)
        {
            // Counted before the original runs; e.g. with 2 entries queued and 3 added, entries 2,
            // 3 and 4 get this owner.
            var firstNewEntry = self.pickupPrintQueue.Count;
            orig(self, pickupToTake);

            if (!NetworkServer.active)
            {
                return;
            }

            // Null when there is no interactor or it has no CharacterBody; a null owner is still
            // enqueued so positions stay in step.
            var interactor = interactorField?.GetValue(self) as Interactor;
            var owner = interactor ? interactor.GetComponent<CharacterBody>() : null;
            // A ConditionalWeakTable, so a Scrapper's owner queue goes away once the Scrapper is
            // collected.
            var queue = owners.GetOrCreateValue(self);

            for (int i = firstNewEntry; i < self.pickupPrintQueue.Count; i++)
            {
                queue.Enqueue(owner);
            }
        }

        private static void ScrappingToIdle_OnEnter(On.EntityStates.Scrapper.ScrappingToIdle.orig_OnEnter orig, ScrappingToIdle self)
        {
            // On a client the controller stays null and the original runs.
            var controller = NetworkServer.active ? self.outer.GetComponent<ScrapperController>() : null;
            // With nothing to print, the original runs as usual.
            if (controller == null || controller.IsRewardPickupQueueEmpty())
            {
                orig(self);
                return;
            }

            var queue = owners.GetOrCreateValue(controller);
            // Dequeued before the Active check, so an owner is used up even when the reward is
            // dropped, keeping later owners matched to their rewards.
            var owner = queue.Count > 0 ? queue.Dequeue() : null;

            // Peeks at the reward that is next to print.
            var uniquePickup = controller.pickupPrintQueue[0];
            var pickupDef = PickupCatalog.GetPickupDef(uniquePickup.pickupIndex);

            // A missing inventory or master would leave no one to grant to, so the reward drops as
            // usual.
            if (!Active || foundValidScrapField == null || owner == null || !owner.inventory || owner.master == null || pickupDef == null)
            {
                orig(self);
                return;
            }

            // Take the reward and keep the rest of the queue out of the way while the state runs,
            // so nothing is dropped.
            controller.PopRewardPickupQueue();

            // A copy of the remaining queue, put back once the original returns.
            var remainingInQueue = new List<UniquePickup>(controller.pickupPrintQueue);
            controller.pickupPrintQueue.Clear();

            try
            {
                orig(self);
            }
            finally
            {
                // Put back in finally, so the remaining rewards aren't lost if the original
                // throws.
                controller.pickupPrintQueue.AddRange(remainingInQueue);
            }

            // Only reached when the field was found.
            foundValidScrapField.SetValue(self, true);
            Give(controller, owner, uniquePickup, pickupDef);
        }

        private static void Give(ScrapperController controller, CharacterBody owner, UniquePickup pickup, PickupDef pickupDef)
        {
            var muzzlePosition = MuzzlePosition(controller);

            // The orb is only shown for items; pickups with no item index skip it.
            if (pickupDef.itemIndex != ItemIndex.None)
            {
                ScrapperController.CreateItemTakenOrb(muzzlePosition, owner.gameObject, pickupDef.itemIndex);
            }

            var grantContext = new PickupDef.GrantContext
            {
                body = owner,
                position = muzzlePosition,
                rotation = UnityEngine.Quaternion.identity,
                uniquePickup = pickup
            };

            // A pickup with no grant delegate grants nothing, though OnPickup and the message
            // check still run.
            pickupDef.attemptGrant?.Invoke(ref grantContext);

            // Temporary items count as the Metal pickup class, all others as Item.
            owner.OnPickup(pickup.isTempItem ? CharacterBody.PickupClass.Metal : CharacterBody.PickupClass.Item);
            if (grantContext.shouldNotify)
            {
                // Only when the grant asked for it; the message uses the context's pickup, which
                // the grant may have changed.
                GenericPickupController.SendPickupMessage(owner.master, grantContext.pickup);
            }
        }

        private static UnityEngine.Vector3 MuzzlePosition(ScrapperController controller)
        {
            var modelLocator = controller.GetComponent<ModelLocator>();
            var childLocator = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<ChildLocator>() : null;
            var muzzle = childLocator ? childLocator.FindChild(ScrappingToIdle.muzzleString) : null;

            // Falls back to the Scrapper's own position when the model, child locator or muzzle
            // child is missing.
            return muzzle ? muzzle.position : controller.transform.position;
        }
    }
}
