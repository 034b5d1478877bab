/*
 * Public entry points for other add-ons, each forwarding to the game-component registry, the
 * interceptor chain, the config resolver or the removal-bypass counter. Registration calls return
 * false when no game is loaded, because the component lookup then yields null.
 */
using System;
using Verse;

namespace DRABERIO.Deadless
{
    public static class DRABERIODeadlessApi
    {
        public static bool RegisterPawn(
            Pawn pawn,
            string callerKey,
            string profileDefName = null,
            DRABERIODeadlessInterceptStrength? strengthOverride = null,
            int durationTicks = -1)
        {
            DRABERIODeadlessRegistry registry = Current.Game?.GetComponent<DRABERIODeadlessRegistry>();
            return registry?.Register(
                       pawn,
                       callerKey,
                       profileDefName,
                       strengthOverride,
                       durationTicks) ?? false;
        }

        public static bool UnregisterPawn(Pawn pawn, string callerKey = null)
        {
            DRABERIODeadlessRegistry registry = Current.Game?.GetComponent<DRABERIODeadlessRegistry>();
            return registry?.Unregister(pawn, callerKey) ?? false;
        }

        /// <summary>
        /// True only when a plan resolves from registration, def extensions or data profiles and is
        /// active. Returns false for every pawn while the config is disabled.
        /// </summary>
        public static bool IsProtected(Pawn pawn)
        {
            DRABERIODeadlessProtectionPlan plan;
            return DRABERIODeadlessConfigService.TryResolveForPawn(pawn, out plan) && plan.Active;
        }

        /// <summary>
        /// strength is set to Off first, so callers can read it even after a false return.
        /// </summary>
        public static bool TryGetStrength(Pawn pawn, out DRABERIODeadlessInterceptStrength strength)
        {
            strength = DRABERIODeadlessInterceptStrength.Off;
            DRABERIODeadlessProtectionPlan plan;
            if (!DRABERIODeadlessConfigService.TryResolveForPawn(pawn, out plan))
            {
                return false;
            }

            strength = plan.Strength;
            return true;
        }

        public static bool RegisterInterceptor(IUKFSDeadlessInterceptor interceptor)
        {
            return DRABERIODeadlessInterceptorRegistry.Register(interceptor);
        }

        public static bool UnregisterInterceptor(IUKFSDeadlessInterceptor interceptor)
        {
            return DRABERIODeadlessInterceptorRegistry.Unregister(interceptor);
        }

        /// <summary>
        /// Dispose the returned scope to close the window. Nested calls for the same pawn stack,
        /// and a null pawn gets a scope that does nothing.
        /// </summary>
        public static IDisposable BeginAllowedRemoval(Pawn pawn, string callerKey = null)
        {
            return DRABERIODeadlessBypassService.Begin(pawn, callerKey);
        }
    }
}
