/*
 * Holds the explicit registrations that other add-ons make through the API, per pawn and caller
 * key. The game creates this component for each new game, which also makes it the static Instance
 * the config service reads. A registration with a duration ends once the game's ticks pass it.
 */
using System;
using System.Collections.Generic;
using Verse;

namespace DRABERIO.Deadless
{
    public sealed class DRABERIODeadlessRegistry : GameComponent
    {
        private readonly Dictionary<int, List<Registration>> registrationsByPawn =
            new Dictionary<int, List<Registration>>();

        public DRABERIODeadlessRegistry(Game game)
        {
            Instance = this;
        }

        public static DRABERIODeadlessRegistry Instance { get; private set; }

        /// <summary>
        /// A second registration by the same caller key, ignoring case, replaces the first. A
        /// durationTicks of 0 or less never expires.
        /// </summary>
        public bool Register(
            Pawn pawn,
            string callerKey,
            string profileDefName,
            DRABERIODeadlessInterceptStrength? strengthOverride,
            int durationTicks)
        {
            if (pawn == null)
            {
                return false;
            }

            DRABERIODeadlessProfileDef profile =
                DRABERIODeadlessConfigService.ResolveProfile(profileDefName, callerKey);
            if (!registrationsByPawn.TryGetValue(pawn.thingIDNumber, out List<Registration> registrations))
            {
                registrations = new List<Registration>();
                registrationsByPawn[pawn.thingIDNumber] = registrations;
            }

            registrations.RemoveAll(r => string.Equals(r.CallerKey, callerKey, StringComparison.OrdinalIgnoreCase));
            registrations.Add(new Registration
            {
                CallerKey = callerKey,
                ExpiresAtTick = durationTicks > 0 ? Now + durationTicks : -1,
                Plan = new DRABERIODeadlessProtectionPlan
                {
                    Profile = profile,
                    Strength = DRABERIODeadlessConfigService.ResolveStrength(profile, strengthOverride.HasValue ? (int)strengthOverride.Value : -1),
                    Source = "registration:" + callerKey
                }
            });
            return true;
        }

        /// <summary>
        /// A null callerKey removes every registration of the pawn. True when any was removed.
        /// </summary>
        public bool Unregister(Pawn pawn, string callerKey)
        {
            if (pawn == null || !registrationsByPawn.TryGetValue(pawn.thingIDNumber, out List<Registration> registrations))
            {
                return false;
            }

            int removed = registrations.RemoveAll(r => callerKey == null
                || string.Equals(r.CallerKey, callerKey, StringComparison.OrdinalIgnoreCase));
            return removed > 0;
        }

        /// <summary>
        /// Drops expired registrations, then yields the strongest left; ties keep the earliest.
        /// </summary>
        public bool TryGetRegistrationPlan(Pawn pawn, out DRABERIODeadlessProtectionPlan plan)
        {
            plan = default;
            if (pawn == null || !registrationsByPawn.TryGetValue(pawn.thingIDNumber, out List<Registration> registrations))
            {
                return false;
            }

            registrations.RemoveAll(r => r.ExpiresAtTick >= 0 && Now > r.ExpiresAtTick);
            bool found = false;
            foreach (Registration registration in registrations)
            {
                if (!found || registration.Plan.Strength > plan.Strength)
                {
                    plan = registration.Plan;
                    found = true;
                }
            }

            return found;
        }

        private static int Now => Find.TickManager?.TicksGame ?? 0;

        private sealed class Registration
        {
            public string CallerKey;
            public int ExpiresAtTick;
            public DRABERIODeadlessProtectionPlan Plan;
        }
    }
}
