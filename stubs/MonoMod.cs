// Stand-in for MonoMod's RuntimeDetour Hook and the On.* hook events that its HookGen makes for the
// game. The detour itself is Lib.Harmony's: a Harmony prefix on the hooked method calls the newest
// hook, whose orig calls the next older one, and the last orig runs the method as it was.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
        // The hooks on each method, the newest last.
        private static readonly Dictionary<RuntimeMethodHandle, List<Hook>> chains = new Dictionary<RuntimeMethodHandle, List<Hook>>();
        // Lets the next call of this method through the prefix, so that it runs as it was.
        [ThreadStatic]
        private static RuntimeMethodHandle? passThrough;

        private readonly MethodBase from;
        private readonly MethodInfo to;
        private readonly object target;

        /// <summary>
        /// Unlike MonoMod's Hook, which throws when the hook method's return and parameter types
        /// don't match the method it hooks, this stub checks neither, and takes the first parameter
        /// of to as the orig delegate without checking it.
        /// </summary>
        public Hook(MethodBase from, MethodInfo to, object target = null)
        {
            this.from = from;
            this.to = to;
            this.target = target;

            if (!chains.TryGetValue(from.MethodHandle, out var chain))
            {
                chains[from.MethodHandle] = chain = new List<Hook>();
                // Harmony can't hand a void method a result, so it gets a prefix without one.
                var prefix = ((MethodInfo) from).ReturnType == typeof(void) ? nameof(PrefixVoid) : nameof(Prefix);
                harmony.Patch(from, prefix: new HarmonyMethod(typeof(Hook), prefix));
            }
            chain.Add(this);
        }

        /// <summary>
        /// MonoMod's Hook undoes the detour on Dispose. This stub only takes the hook out of its
        /// chain: the Harmony prefix stays on the method and lets calls run as they were once the
        /// chain is empty.
        /// </summary>
        public void Dispose()
        {
            chains[from.MethodHandle].Remove(this);
        }

        private static bool PrefixVoid(MethodBase __originalMethod, object __instance, object[] __args)
        {
            object result = null;
            return Prefix(__originalMethod, __instance, __args, ref result);
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            var chain = chains[__originalMethod.MethodHandle].ToArray();
            if (passThrough == __originalMethod.MethodHandle || chain.Length == 0)
            {
                passThrough = null;
                return true;
            }

            __result = Call(chain, chain.Length - 1, __originalMethod, __instance, __args);
            return false;
        }

        private static object Call(Hook[] chain, int index, MethodBase method, object instance, object[] args)
        {
            if (index < 0)
            {
                passThrough = method.MethodHandle;
                return method.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, args, null);
            }

            var hook = chain[index];
            var orig = Orig(hook.to.GetParameters()[0].ParameterType, values => method.IsStatic
                ? Call(chain, index - 1, method, null, values)
                : Call(chain, index - 1, method, values[0], values.Skip(1).ToArray()));
            var hookArgs = new List<object> { orig };
            if (!method.IsStatic)
            {
                hookArgs.Add(instance);
            }
            hookArgs.AddRange(args);
            return hook.to.Invoke(hook.target, BindingFlags.DoNotWrapExceptions, null, hookArgs.ToArray(), null);
        }

        // Makes a delegate of the hook's orig type that hands its arguments to next.
        private static Delegate Orig(Type delegateType, Func<object[], object> next)
        {
            var invoke = delegateType.GetMethod("Invoke");
            var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            Expression body = Expression.Invoke(Expression.Constant(next), Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
            if (invoke.ReturnType != typeof(void))
            {
                body = Expression.Convert(body, invoke.ReturnType);
            }
            return Expression.Lambda(delegateType, body, parameters).Compile();
        }
    }
}

namespace On
{
    // Adding a handler to an On.* event hooks the game's method that the handler's own parameters
    // name: the type of self, the name after hook_ and the types of the arguments. Removing it
    // disposes that Hook.
    internal static class HookEndpoint
    {
        private static readonly Dictionary<Delegate, MonoMod.RuntimeDetour.Hook> hooks = new Dictionary<Delegate, MonoMod.RuntimeDetour.Hook>();

        public static void Add(Delegate hook)
        {
            var parameters = hook.GetType().GetMethod("Invoke").GetParameters().Select(p => p.ParameterType).ToArray();
            var from = parameters[1].GetMethod(hook.GetType().Name.Substring("hook_".Length), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, parameters[2..]);
            hooks[hook] = new MonoMod.RuntimeDetour.Hook(from, hook.Method, hook.Target);
        }

        public static void Remove(Delegate hook)
        {
            if (hooks.Remove(hook, out var detour))
            {
                detour.Dispose();
            }
        }
    }
}

namespace On.EntityStates.InfiniteTowerSafeWard
{
    public static class Travelling
    {
        public delegate void orig_OnEnter(global::EntityStates.InfiniteTowerSafeWard.Travelling self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.InfiniteTowerSafeWard.Travelling self);

        public static event hook_OnEnter OnEnter { add => HookEndpoint.Add(value); remove => HookEndpoint.Remove(value); }
    }
}

namespace On.EntityStates.Scrapper
{
    public static class ScrappingToIdle
    {
        public delegate void orig_OnEnter(global::EntityStates.Scrapper.ScrappingToIdle self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Scrapper.ScrappingToIdle self);

        public static event hook_OnEnter OnEnter { add => HookEndpoint.Add(value); remove => HookEndpoint.Remove(value); }
    }
}

namespace On.RoR2
{
    public static class AffixAurelioniteBehavior
    {
        public delegate void orig_OnServerDamageDealt(global::RoR2.AffixAurelioniteBehavior self, global::RoR2.DamageReport damageReport);
        public delegate void hook_OnServerDamageDealt(orig_OnServerDamageDealt orig, global::RoR2.AffixAurelioniteBehavior self, global::RoR2.DamageReport damageReport);

        public static event hook_OnServerDamageDealt OnServerDamageDealt { add => HookEndpoint.Add(value); remove => HookEndpoint.Remove(value); }
    }

    public static class ScrapperController
    {
        public delegate void orig_BeginScrapping_UniquePickup(global::RoR2.ScrapperController self, global::RoR2.UniquePickup pickupToTake);
        public delegate void hook_BeginScrapping_UniquePickup(orig_BeginScrapping_UniquePickup orig, global::RoR2.ScrapperController self, global::RoR2.UniquePickup pickupToTake);

        public static event hook_BeginScrapping_UniquePickup BeginScrapping_UniquePickup { add => HookEndpoint.Add(value); remove => HookEndpoint.Remove(value); }
    }
}

namespace On.RoR2.Projectile
{
    public static class ProjectileKnockOutGold
    {
        public delegate void orig_KnockGoldFromVictim(global::RoR2.Projectile.ProjectileKnockOutGold self, global::RoR2.HurtBox hurtbox);
        public delegate void hook_KnockGoldFromVictim(orig_KnockGoldFromVictim orig, global::RoR2.Projectile.ProjectileKnockOutGold self, global::RoR2.HurtBox hurtbox);

        public static event hook_KnockGoldFromVictim KnockGoldFromVictim { add => HookEndpoint.Add(value); remove => HookEndpoint.Remove(value); }
    }
}
