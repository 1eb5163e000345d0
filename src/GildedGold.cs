/*
 * Wraps two gold effects of the Gilded elite: its hit effect and its gold knocking projectile.
 * While the feature is on and this is the server, each runs only when the victim body is player
 * controlled, and otherwise the original is skipped. With the feature off, or on a client, both
 * originals run unchanged.
 */
using RoR2;
using RoR2.Projectile;
using UnityEngine.Networking;

namespace ServerSideTweaks
{
    // Lets the Gilded elite's gold effects, from its hits and from its gold knocking projectiles,
    // through only when the victim is player controlled.
    public static class GildedGold
    {
        public static void Enable()
        {
            On.RoR2.AffixAurelioniteBehavior.OnServerDamageDealt += AffixAurelioniteBehavior_OnServerDamageDealt;
            On.RoR2.Projectile.ProjectileKnockOutGold.KnockGoldFromVictim += ProjectileKnockOutGold_KnockGoldFromVictim;
        }

        public static void Disable()
        {
            On.RoR2.AffixAurelioniteBehavior.OnServerDamageDealt -= AffixAurelioniteBehavior_OnServerDamageDealt;
            On.RoR2.Projectile.ProjectileKnockOutGold.KnockGoldFromVictim -= ProjectileKnockOutGold_KnockGoldFromVictim;
        }

        /// <summary>
        /// Read on every call, so a config change takes effect without hooking again.
        /// </summary>
        private static bool Active => BepConfig.Enabled.Value && BepConfig.GildedNoGoldOutOfNothing.Value && NetworkServer.active;

        private static void AffixAurelioniteBehavior_OnServerDamageDealt(On.RoR2.AffixAurelioniteBehavior.orig_OnServerDamageDealt orig, RoR2.AffixAurelioniteBehavior self, DamageReport damageReport)
        {
            // While Active, a null victim body also skips the original.
            if (!Active || (damageReport.victimBody != null && damageReport.victimBody.isPlayerControlled))
            {
                orig(self, damageReport);
            }
        }

        private static void ProjectileKnockOutGold_KnockGoldFromVictim(On.RoR2.Projectile.ProjectileKnockOutGold.orig_KnockGoldFromVictim orig, ProjectileKnockOutGold self, HurtBox hurtbox)
        {
            // A null hurtbox or one without a health component gives a null body, which skips the
            // original while Active.
            var victimBody = hurtbox != null && hurtbox.healthComponent != null ? hurtbox.healthComponent.body : null;

            if (!Active || (victimBody != null && victimBody.isPlayerControlled))
            {
                orig(self, hurtbox);
            }
        }
    }
}
