/*
 * Installs Harmony patches on the game's death, destroy, discard, despawn and corpse-cleanup
 * methods and routes each one to the dispatcher. Every handler follows the same shape. It resolves
 * the pawn, asks DRABERIODeadlessDispatcher whether this entry point should be intercepted, and if
 * so calls DRABERIODeadlessRecoveryService.Stabilize. A prefix then returns false to skip the
 * original method; a postfix repairs or rewrites the outcome. Patching happens once, from the
 * static constructor at startup.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;

namespace DRABERIO.Deadless
{
    /// <summary>
    /// RimWorld runs this static constructor once at startup, after defs have loaded.
    /// </summary>
    [StaticConstructorOnStartup]
    internal static class DRABERIODeadlessPatchBootstrap
    {
        private const string HarmonyOwner = "draberio.deadless.framework";
        private static readonly Harmony Harmony;

        static DRABERIODeadlessPatchBootstrap()
        {
            Harmony = new Harmony(HarmonyOwner);
            // All patches share one try block. An exception stops the remaining patches, while the
            // ones already applied stay in place. A game method that can't be found is skipped by
            // Patch without an error.
            try
            {
                // Postfixes use Priority.Last, so they run after other postfixes and see the final
                // result. Prefixes use Priority.First, so Harmony runs them ahead of lower-priority
                // prefixes.
                Patch(AccessTools.Method(typeof(Pawn_HealthTracker), "ShouldBeDead"), postfix: nameof(DRABERIODeadlessPatches.ShouldBeDead_Postfix), postfixPriority: Priority.Last);
                Patch(AccessTools.Method(typeof(Pawn_HealthTracker), "SetDead"), prefix: nameof(DRABERIODeadlessPatches.SetDead_Prefix), prefixPriority: Priority.First);
                Patch(AccessTools.Method(typeof(Pawn_HealthTracker), nameof(Pawn_HealthTracker.CheckForStateChange), new Type[] { typeof(DamageInfo?), typeof(Hediff) }), postfix: nameof(DRABERIODeadlessPatches.CheckForStateChange_Postfix), postfixPriority: Priority.Last);
                Patch(AccessTools.Method(typeof(Pawn_HealthTracker), nameof(Pawn_HealthTracker.Notify_PawnCorpseDestroyed)), postfix: nameof(DRABERIODeadlessPatches.NotifyPawnCorpseDestroyed_Postfix), postfixPriority: Priority.Last);
                Patch(AccessTools.Method(typeof(Pawn), "Kill", new Type[] { typeof(DamageInfo?), typeof(Hediff) }), prefix: nameof(DRABERIODeadlessPatches.PawnKill_Prefix), prefixPriority: Priority.First);
                Patch(AccessTools.Method(typeof(Pawn), nameof(Pawn.Destroy), new Type[] { typeof(DestroyMode) }), prefix: nameof(DRABERIODeadlessPatches.PawnDestroy_Prefix), prefixPriority: Priority.First);
                Patch(AccessTools.Method(typeof(Thing), nameof(Thing.Destroy), new Type[] { typeof(DestroyMode) }), prefix: nameof(DRABERIODeadlessPatches.ThingDestroy_Prefix), prefixPriority: Priority.First);
                Patch(AccessTools.Method(typeof(Thing), nameof(Thing.Discard), new Type[] { typeof(bool) }), prefix: nameof(DRABERIODeadlessPatches.ThingDiscard_Prefix), prefixPriority: Priority.First);
                Patch(AccessTools.Method(typeof(Pawn), nameof(Pawn.DeSpawn), new Type[] { typeof(DestroyMode) }), prefix: nameof(DRABERIODeadlessPatches.PawnDeSpawn_Prefix), prefixPriority: Priority.First);
                Patch(AccessTools.Method(typeof(Corpse), nameof(Corpse.PostCorpseDestroy), new Type[] { typeof(Pawn), typeof(bool) }), prefix: nameof(DRABERIODeadlessPatches.CorpsePostCorpseDestroy_Prefix), prefixPriority: Priority.First);
            }
            catch (Exception ex)
            {
                Log.Warning($"[DRABERIO-deadless] bootstrap failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Looks up each handler on DRABERIODeadlessPatches by its name. A missing original method
        /// returns early, so that entry point is simply never hooked. A handler that can't be found
        /// is left out of the patch.
        /// </summary>
        private static void Patch(MethodBase original, string prefix = null, string postfix = null, int prefixPriority = Priority.Normal, int postfixPriority = Priority.Normal)
        {
            if (original is null)
            {
                return;
            }

            HarmonyMethod prefixMethod = null;
            HarmonyMethod postfixMethod = null;

            if (!string.IsNullOrEmpty(prefix))
            {
                MethodInfo prefixInfo = AccessTools.Method(typeof(DRABERIODeadlessPatches), prefix);
                prefixMethod = prefixInfo == null ? null : new HarmonyMethod(prefixInfo) { priority = prefixPriority };
            }

            if (!string.IsNullOrEmpty(postfix))
            {
                MethodInfo postfixInfo = AccessTools.Method(typeof(DRABERIODeadlessPatches), postfix);
                postfixMethod = postfixInfo == null ? null : new HarmonyMethod(postfixInfo) { priority = postfixPriority };
            }

            Harmony.Patch(original, prefixMethod, postfixMethod);
        }
    }

    /// <summary>
    /// Harmony fills __instance and __result by name, and binds other parameters by matching the
    /// patched method's parameter names. Renaming those parameters breaks the binding.
    /// </summary>
    internal static class DRABERIODeadlessPatches
    {
        /// <summary>
        /// Only a true result is examined. After stabilizing, the result is forced to false so the
        /// caller treats the pawn as not needing to die.
        /// </summary>
        public static void ShouldBeDead_Postfix(Pawn_HealthTracker __instance, ref bool __result)
        {
            if (!__result || !DRABERIODeadlessDispatcher.TryResolvePawn(__instance, out Pawn pawn))
            {
                return;
            }

            if (DRABERIODeadlessDispatcher.ShouldIntercept(pawn, DRABERIODeadlessEntryPoint.ShouldBeDead, "Pawn_HealthTracker.ShouldBeDead", out DRABERIODeadlessProtectionPlan plan))
            {
                DRABERIODeadlessRecoveryService.Stabilize(pawn, plan, "ShouldBeDead");
                __result = false;
            }
        }

        /// <summary>
        /// Returning false skips the original SetDead. An unresolved pawn or a refused interception
        /// returns true and lets it run.
        /// </summary>
        public static bool SetDead_Prefix(Pawn_HealthTracker __instance)
        {
            if (!DRABERIODeadlessDispatcher.TryResolvePawn(__instance, out Pawn pawn))
            {
                return true;
            }

            if (!DRABERIODeadlessDispatcher.ShouldIntercept(pawn, DRABERIODeadlessEntryPoint.SetDead, "Pawn_HealthTracker.SetDead", out DRABERIODeadlessProtectionPlan plan))
            {
                return true;
            }

            DRABERIODeadlessRecoveryService.Stabilize(pawn, plan, "SetDead");
            return false;
        }

        public static void CheckForStateChange_Postfix(Pawn_HealthTracker __instance, DamageInfo? dinfo, Hediff hediff)
        {
            if (!DRABERIODeadlessDispatcher.TryResolvePawn(__instance, out Pawn pawn))
            {
                return;
            }

            // Acts only when the pawn is already dead or the tracker reports Dead. As a postfix,
            // it repairs the state after the original runs rather than preventing it.
            if (!pawn.Dead && __instance.State != PawnHealthState.Dead)
            {
                return;
            }

            if (DRABERIODeadlessDispatcher.ShouldIntercept(pawn, DRABERIODeadlessEntryPoint.CheckForStateChange, "Pawn_HealthTracker.CheckForStateChange", out DRABERIODeadlessProtectionPlan plan))
            {
                DRABERIODeadlessRecoveryService.Stabilize(pawn, plan, "CheckForStateChange");
            }
        }

        /// <summary>
        /// Runs after the corpse notification. The result of Stabilize is ignored, so a failed
        /// recovery leaves the game's outcome unchanged.
        /// </summary>
        public static void NotifyPawnCorpseDestroyed_Postfix(Pawn_HealthTracker __instance)
        {
            if (!DRABERIODeadlessDispatcher.TryResolvePawn(__instance, out Pawn pawn))
            {
                return;
            }

            if (DRABERIODeadlessDispatcher.ShouldIntercept(pawn, DRABERIODeadlessEntryPoint.NotifyCorpseDestroyed, "Pawn_HealthTracker.Notify_PawnCorpseDestroyed", out DRABERIODeadlessProtectionPlan plan))
            {
                DRABERIODeadlessRecoveryService.Stabilize(pawn, plan, "NotifyPawnCorpseDestroyed");
            }
        }

        /// <summary>
        /// When intercepted, the pawn is stabilized and returning false skips Kill entirely.
        /// </summary>
        public static bool PawnKill_Prefix(Pawn __instance, DamageInfo? dinfo, Hediff exactCulprit = null)
        {
            if (!DRABERIODeadlessDispatcher.ShouldIntercept(__instance, DRABERIODeadlessEntryPoint.PawnKill, "Pawn.Kill", out DRABERIODeadlessProtectionPlan plan))
            {
                return true;
            }

            DRABERIODeadlessRecoveryService.Stabilize(__instance, plan, "Pawn.Kill");
            return false;
        }

        public static bool PawnDestroy_Prefix(Pawn __instance, DestroyMode mode = DestroyMode.Vanish)
        {
            if (!DRABERIODeadlessDispatcher.ShouldIntercept(__instance, DRABERIODeadlessEntryPoint.PawnDestroy, "Pawn.Destroy", out DRABERIODeadlessProtectionPlan plan))
            {
                return true;
            }

            DRABERIODeadlessRecoveryService.Stabilize(__instance, plan, "Pawn.Destroy");
            return false;
        }

        /// <summary>
        /// Things that are not pawns always pass through; only pawns reach the dispatcher.
        /// </summary>
        public static bool ThingDestroy_Prefix(Thing __instance, DestroyMode mode = DestroyMode.Vanish)
        {
            if (!(__instance is Pawn pawn) || !DRABERIODeadlessDispatcher.ShouldIntercept(pawn, DRABERIODeadlessEntryPoint.ThingDestroy, "Thing.Destroy", out DRABERIODeadlessProtectionPlan plan))
            {
                return true;
            }

            DRABERIODeadlessRecoveryService.Stabilize(pawn, plan, "Thing.Destroy");
            return false;
        }

        public static bool ThingDiscard_Prefix(Thing __instance, bool silentlyRemoveReferences = false)
        {
            if (!(__instance is Pawn pawn) || !DRABERIODeadlessDispatcher.ShouldIntercept(pawn, DRABERIODeadlessEntryPoint.ThingDiscard, "Thing.Discard", out DRABERIODeadlessProtectionPlan plan))
            {
                return true;
            }

            DRABERIODeadlessRecoveryService.Stabilize(pawn, plan, "Thing.Discard");
            return false;
        }

        /// <summary>
        /// Uses ShouldInterceptDespawn so world, caravan and non-Vanish despawns are filtered
        /// beyond the plain strength check.
        /// </summary>
        public static bool PawnDeSpawn_Prefix(Pawn __instance, DestroyMode mode = DestroyMode.Vanish)
        {
            if (!DRABERIODeadlessDispatcher.ShouldInterceptDespawn(__instance, mode, "Pawn.DeSpawn", out DRABERIODeadlessProtectionPlan plan))
            {
                return true;
            }

            DRABERIODeadlessRecoveryService.Stabilize(__instance, plan, "Pawn.DeSpawn");
            return false;
        }

        /// <summary>
        /// The patched method receives the pawn as a parameter rather than as __instance. Both
        /// parameter names, including the spelling of wasDessicated, must match the original for
        /// Harmony to bind them.
        /// </summary>
        public static bool CorpsePostCorpseDestroy_Prefix(Pawn pawn, bool wasDessicated)
        {
            if (!DRABERIODeadlessDispatcher.ShouldIntercept(pawn, DRABERIODeadlessEntryPoint.CorpsePostDestroy, "Corpse.PostCorpseDestroy", out DRABERIODeadlessProtectionPlan plan))
            {
                return true;
            }

            DRABERIODeadlessRecoveryService.Stabilize(pawn, plan, "Corpse.PostCorpseDestroy");
            return false;
        }
    }
}
