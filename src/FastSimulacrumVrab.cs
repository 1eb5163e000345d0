/*
 * Hooks entry into the Simulacrum safe ward's Travelling state, so that once the game's own setup
 * has run, the ward travels faster on later waves and, on the server, gets extra destination nodes
 * to pick from. Enable and Disable add and remove the hook, and Setup does nothing.
 */
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Navigation;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using EntityStates.InfiniteTowerSafeWard;

namespace ServerSideTweaks
{
    public class FastSimulacrumVrab
    {
        public static void Setup()
        {

        }

        public static void Enable()
        {
            On.EntityStates.InfiniteTowerSafeWard.Travelling.OnEnter += Travelling_OnEnter;
        }

        public static void Disable()
        {
            On.EntityStates.InfiniteTowerSafeWard.Travelling.OnEnter -= Travelling_OnEnter;
        }

        private static void Travelling_OnEnter(On.EntityStates.InfiniteTowerSafeWard.Travelling.orig_OnEnter orig, EntityStates.InfiniteTowerSafeWard.Travelling self)
        {
            orig(self);
            if (!BepConfig.Enabled.Value || !BepConfig.SimulacrumFastVoidCrab.Value)
            {
                return;
            }
            // An exact type check, so subclasses of InfiniteTowerRun don't get the speed change.
            if (Run.instance != null && Run.instance.GetType() == typeof(InfiniteTowerRun))
            {
                InfiniteTowerRun run = (InfiniteTowerRun) Run.instance;
                // Speed starts at 5 and grows by 0.1 per wave, e.g. wave index 20 gives 5 + 2 = 7.
                self.travelSpeed = 5f + (run.waveIndex * .1f);
            }
            if (NetworkServer.active)
            {
				// Finds human hull ground nodes that allow teleporters, between the state's
				// minimum distance and 500 units away. They are shuffled with the state's own rng
				// and appended after the nodes the original already chose.
				List<NodeGraph.NodeIndex> nodeIndicesInRadius = self.groundNodeGraph.FindNodesInRangeWithFlagConditions(self.transform.position, self.minDistanceToNewLocation, 500f, HullMask.Human, NodeFlags.TeleporterOK, NodeFlags.None, false);
				Util.ShuffleList(nodeIndicesInRadius, self.rng);
				self.potentialEndNodes.AddRange(nodeIndicesInRadius);
			}
        }
    }
}
