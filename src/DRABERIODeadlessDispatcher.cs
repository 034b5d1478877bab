/*
 * Decides, for each hooked game call, whether a pawn's death or removal should be blocked, and
 * logs interceptions. Patch methods map a health tracker to its pawn, then call ShouldIntercept.
 * ShouldIntercept runs a fixed chain of checks: the pawn is still usable, no recovery is running,
 * no bypass is active, the plan resolves and is active, the source is not bypassed, the strength
 * allows the entry point, and the interceptor registry agrees. Despawn calls add world-pawn and
 * destroy-mode checks on top. The only state kept here is the per-pawn log throttle.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RimWorld.Planet;
using Verse;

namespace DRABERIO.Deadless
{
    internal static class DRABERIODeadlessDispatcher
    {
        /// <summary>
        /// Reads the tracker's private pawn field by reflection. If the field is not found, this is
        /// null and TryResolvePawn returns false instead of throwing.
        /// </summary>
        private static readonly FieldInfo PawnField = AccessTools.Field(typeof(Pawn_HealthTracker), "pawn");
        /// <summary>
        /// Maps each pawn id to the last tick a message was logged for it. LogIntercept uses it to
        /// log at most once per pawn per LogIntervalTicks.
        /// </summary>
        private static readonly Dictionary<int, int> LastLogTickByPawn = new Dictionary<int, int>();
        private const int LogIntervalTicks = 120;

        public static bool TryResolvePawn(Pawn_HealthTracker tracker, out Pawn pawn)
        {
            pawn = null;
            if (tracker is null)
            {
                return false;
            }

            pawn = PawnField?.GetValue(tracker) as Pawn;
            return pawn != null;
        }

        public static bool ShouldIntercept(Pawn pawn, DRABERIODeadlessEntryPoint entryPoint, string source, out DRABERIODeadlessProtectionPlan plan)
        {
            plan = default;
            // The InRecovery check lets calls raised by Stabilize's own resurrection and healing
            // pass through, so recovery never recurses into itself.
            if (!IsUsablePawn(pawn) || DRABERIODeadlessRecoveryService.InRecovery || DRABERIODeadlessBypassService.IsActive(pawn))
            {
                return false;
            }

            if (!DRABERIODeadlessConfigService.TryResolveForPawn(pawn, out plan) || !plan.Active)
            {
                return false;
            }

            if (DRABERIODeadlessConfigService.SourceBypasses(plan.Profile, source))
            {
                return false;
            }

            if (!StrengthAllows(entryPoint, plan))
            {
                return false;
            }

            DRABERIODeadlessContext context = new DRABERIODeadlessContext(pawn, entryPoint, plan.Strength, plan.Profile, source);
            // Registered interceptors start from an Intercept default and may replace it. Any
            // result other than the Intercept kind lets the game call proceed.
            DRABERIODeadlessDecision decision = DRABERIODeadlessInterceptorRegistry.Apply(context, DRABERIODeadlessDecision.Intercept("profile"));
            bool intercept = decision.Kind == DRABERIODeadlessDecisionKind.Intercept;
            // Despawns are logged by ShouldInterceptDespawn once its own checks have passed.
            if (intercept && entryPoint != DRABERIODeadlessEntryPoint.PawnDespawn)
            {
                LogIntercept(pawn, entryPoint, plan, source);
            }

            return intercept;
        }

        public static bool ShouldInterceptDespawn(Pawn pawn, DestroyMode mode, string source, out DRABERIODeadlessProtectionPlan plan)
        {
            if (!ShouldIntercept(pawn, DRABERIODeadlessEntryPoint.PawnDespawn, source, out plan))
            {
                return false;
            }

            // When the profile allows it, despawns into the world or a caravan are let through, so
            // the pawn can leave the map normally.
            if (plan.Profile?.allowLegitimateDespawn == true && IsLegitimateDespawn(pawn))
            {
                return false;
            }

            // Below Absolute, only Vanish despawns are blocked. For example, an Aggressive plan
            // with any other mode lets the despawn run.
            if (plan.Strength < DRABERIODeadlessInterceptStrength.Absolute && mode != DestroyMode.Vanish)
            {
                return false;
            }

            LogIntercept(pawn, DRABERIODeadlessEntryPoint.PawnDespawn, plan, source);
            return true;
        }

        private static bool StrengthAllows(DRABERIODeadlessEntryPoint entryPoint, DRABERIODeadlessProtectionPlan plan)
        {
            // Strength checks below compare by the enum's numeric order.
            DRABERIODeadlessInterceptStrength strength = plan.Strength;
            if (strength == DRABERIODeadlessInterceptStrength.Off)
            {
                return false;
            }

            // The profile's entry-point filter applies even at Absolute, because it is checked
            // before the Absolute shortcut.
            if (plan.Profile != null && !plan.Profile.IsEntryPointEnabled(entryPoint))
            {
                return false;
            }

            if (strength == DRABERIODeadlessInterceptStrength.Absolute)
            {
                return true;
            }

            // Each entry point needs a minimum strength. Death checks need Standard; state change,
            // destroy and discard need Strong; despawn and corpse cleanup need Aggressive. For
            // example, a Strong plan blocks Pawn.Destroy but not Pawn.DeSpawn.
            switch (entryPoint)
            {
                case DRABERIODeadlessEntryPoint.ShouldBeDead:
                case DRABERIODeadlessEntryPoint.SetDead:
                case DRABERIODeadlessEntryPoint.PawnKill:
                    return strength >= DRABERIODeadlessInterceptStrength.Standard;

                case DRABERIODeadlessEntryPoint.CheckForStateChange:
                case DRABERIODeadlessEntryPoint.NotifyCorpseDestroyed:
                case DRABERIODeadlessEntryPoint.PawnDestroy:
                case DRABERIODeadlessEntryPoint.ThingDestroy:
                case DRABERIODeadlessEntryPoint.ThingDiscard:
                    return strength >= DRABERIODeadlessInterceptStrength.Strong;

                case DRABERIODeadlessEntryPoint.PawnDespawn:
                case DRABERIODeadlessEntryPoint.CorpsePostDestroy:
                    return strength >= DRABERIODeadlessInterceptStrength.Aggressive;

                // Entry points not listed in this switch are intercepted only at Absolute.
                default:
                    return false;
            }
        }

        private static bool IsUsablePawn(Pawn pawn)
        {
            return pawn != null && !pawn.Destroyed && !pawn.Discarded;
        }

        private static bool IsLegitimateDespawn(Pawn pawn)
        {
            if (pawn is null)
            {
                return false;
            }

            try
            {
                // An exception from any of these lookups counts as not legitimate, so the despawn
                // stays subject to interception.
                return pawn.IsWorldPawn() || pawn.GetCaravan() != null || CaravanUtility.IsCaravanMember(pawn);
            }
            catch
            {
                return false;
            }
        }

        private static void LogIntercept(Pawn pawn, DRABERIODeadlessEntryPoint entryPoint, DRABERIODeadlessProtectionPlan plan, string source)
        {
            bool verbose = DRABERIODeadlessConfigService.VerboseLogging || plan.Profile?.verboseLogging == true;
            if (!verbose)
            {
                return;
            }

            // Falls back to tick 0 when there is no tick manager.
            int tick = Find.TickManager?.TicksGame ?? 0;
            int id = pawn.thingIDNumber;
            // Example: if the last message was at tick 1000 and it is now 1100, 100 < 120, so
            // nothing is logged. At 1120 it logs and stores 1120.
            if (LastLogTickByPawn.TryGetValue(id, out int lastTick) && tick >= lastTick && tick - lastTick < LogIntervalTicks)
            {
                return;
            }

            LastLogTickByPawn[id] = tick;
            Log.Message($"[DRABERIO-deadless] intercepted {entryPoint} for {pawn.LabelShortCap} strength={plan.Strength} source={source}");
        }
    }
}
