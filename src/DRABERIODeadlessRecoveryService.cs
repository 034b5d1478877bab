/*
 * Brings an intercepted pawn back to a living state. Stabilize is the single entry point and runs
 * under a per-thread reentrancy flag. It resurrects a dead pawn when allowed, removes configured
 * hediffs, heals injuries by the profile's rules, then rewrites a living pawn's private health
 * state to Mobile or Down. The dispatcher reads the flag, so game calls triggered by the recovery
 * itself are not intercepted again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace DRABERIO.Deadless
{
    internal static class DRABERIODeadlessRecoveryService
    {
        /// <summary>
        /// ThreadStatic gives each thread its own flag, which starts false. It is true only inside
        /// Stabilize's try block, and the finally block resets it even when an exception is thrown.
        /// </summary>
        [ThreadStatic]
        private static bool inRecovery;

        /// <summary>
        /// The tracker's private healthState field, which CorrectHealthState writes directly.
        /// </summary>
        private static readonly FieldInfo HealthStateField = AccessTools.Field(typeof(Pawn_HealthTracker), "healthState");

        public static bool InRecovery => inRecovery;

        public static bool Stabilize(Pawn pawn, DRABERIODeadlessProtectionPlan plan, string source)
        {
            if (pawn is null || pawn.Destroyed || pawn.Discarded || pawn.health is null)
            {
                return false;
            }

            // A nested call made during recovery returns false at once instead of starting the
            // sequence again.
            if (inRecovery)
            {
                return false;
            }

            inRecovery = true;
            try
            {
                DRABERIODeadlessProfileDef profile = plan.Profile;
                bool changed = false;

                // Resurrection runs first so that hediff removal, healing and the state fix act on
                // a living pawn. With a null profile, resurrectIfDead counts as enabled.
                if (pawn.Dead)
                {
                    if (profile?.resurrectIfDead != false)
                    {
                        changed |= TryResurrect(pawn, profile);
                    }
                }

                changed |= RemoveConfiguredHediffs(pawn, profile);
                changed |= HealInjuries(pawn, plan);

                if (profile?.correctHealthState != false && !pawn.Dead)
                {
                    changed |= CorrectHealthState(pawn);
                }

                // Reports success when anything changed or the pawn is alive. For example, a
                // living pawn with nothing to heal still returns true.
                return changed || !pawn.Dead;
            }
            catch (Exception ex)
            {
                // An error is logged with the entry-point source and reported as failure. The
                // finally block still clears the flag.
                Log.Warning($"[DRABERIO-deadless] recovery failed at {source}: {ex.Message}");
                return false;
            }
            finally
            {
                inRecovery = false;
            }
        }

        private static bool TryResurrect(Pawn pawn, DRABERIODeadlessProfileDef profile)
        {
            if (pawn is null || !pawn.Dead || pawn.Destroyed)
            {
                return false;
            }

            try
            {
                // With a null profile, the defaults are: no part restoration, died thoughts
                // removed, and the pawn spawned on resurrection.
                ResurrectionParams parameters = new ResurrectionParams
                {
                    restoreMissingParts = profile?.restoreMissingParts ?? false,
                    removeDiedThoughts = profile?.removeDiedThoughts ?? true,
                    dontSpawn = profile?.dontSpawnOnResurrection ?? false,
                };

                if (ResurrectionUtility.TryResurrect(pawn, parameters))
                {
                    // Fixes the state right after resurrection. Stabilize applies the same fix
                    // again after healing.
                    if (profile?.correctHealthState != false)
                    {
                        CorrectHealthState(pawn);
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"[DRABERIO-deadless] TryResurrect failed: {ex.Message}");
            }

            return false;
        }

        private static bool RemoveConfiguredHediffs(Pawn pawn, DRABERIODeadlessProfileDef profile)
        {
            if (profile?.removeHediffDefNamesOnRecover == null || profile.removeHediffDefNamesOnRecover.Count == 0)
            {
                return false;
            }

            List<Hediff> hediffs = pawn.health?.hediffSet?.hediffs;
            if (hediffs is null || hediffs.Count == 0)
            {
                return false;
            }

            bool changed = false;
            // Iterates backwards because RemoveHediff removes from this same list. Matching is by
            // defName and ignores case.
            for (int i = hediffs.Count - 1; i >= 0; i--)
            {
                Hediff hediff = hediffs[i];
                if (ContainsDefName(profile.removeHediffDefNamesOnRecover, hediff?.def?.defName))
                {
                    pawn.health.RemoveHediff(hediff);
                    changed = true;
                }
            }

            if (changed)
            {
                // Marks the hediff set's cached values as stale after removals.
                pawn.health.hediffSet.DirtyCache();
            }

            return changed;
        }

        private static bool HealInjuries(Pawn pawn, DRABERIODeadlessProtectionPlan plan)
        {
            List<Hediff> hediffs = pawn.health?.hediffSet?.hediffs;
            if (hediffs is null || hediffs.Count == 0)
            {
                return false;
            }

            bool changed = false;
            DRABERIODeadlessProfileDef profile = plan.Profile;
            // A full heal clears every injury and skips the other two steps. Otherwise vital parts
            // are healed first, then a shared amount is spent on injuries.
            bool fullHeal = profile?.fullHealOnRecover == true;
            bool healVitalParts = profile?.healVitalParts ?? true;
            bool healAllInjuries = profile?.healAllInjuries ?? true;
            // With no profile, the floor is 1 and the amount is 0, so only vital-part healing
            // happens.
            float vitalFloor = Mathf.Max(0f, profile?.vitalPartHealthFloor ?? 1f);
            float amount = Mathf.Max(0f, profile?.recoveryHealAmount ?? 0f);

            if (fullHeal)
            {
                for (int i = hediffs.Count - 1; i >= 0; i--)
                {
                    if (hediffs[i] is Hediff_Injury injury && injury.Severity > 0f)
                    {
                        injury.Heal(injury.Severity);
                        changed = true;
                    }
                }
            }
            else
            {
                if (healVitalParts)
                {
                    for (int i = hediffs.Count - 1; i >= 0; i--)
                    {
                        if (hediffs[i] is Hediff_Injury injury && injury.Part != null && injury.Severity > 0f && IsVitalPart(injury.Part))
                        {
                            float partMax = Mathf.Max(1f, injury.Part.def.GetMaxHealth(pawn));
                            // target is the highest severity for one injury that still leaves
                            // vitalFloor health; this is checked per injury, not summed per part.
                            // Example: max 10 and floor 1 give target 9. An injury of 9.5 heals by
                            // min(9.5, 0.6) = 0.6, down to 8.9, leaving 1.1 health.
                            float target = Mathf.Max(0f, partMax - vitalFloor);
                            if (injury.Severity > target)
                            {
                                float healByAmount = Mathf.Min(injury.Severity, injury.Severity - target + 0.1f);
                                injury.Heal(healByAmount);
                                changed = true;
                            }
                        }
                    }
                }

                if (healAllInjuries && amount > 0f)
                {
                    // amount is one pool, spent from the end of the list until it runs out.
                    // Example: with 18 and the last two injuries at 12 and 10, the last is cleared
                    // and the other drops to 4.
                    for (int i = hediffs.Count - 1; i >= 0 && amount > 0f; i--)
                    {
                        if (hediffs[i] is Hediff_Injury injury && injury.Severity > 0f)
                        {
                            float healNow = Mathf.Min(injury.Severity, amount);
                            injury.Heal(healNow);
                            amount -= healNow;
                            changed = true;
                        }
                    }
                }
            }

            if (changed)
            {
                pawn.health.hediffSet.DirtyCache();
            }

            return changed;
        }

        /// <summary>
        /// Only ever writes Mobile or Down, never Dead. Writing the field directly skips any logic
        /// the tracker runs on its normal state changes.
        /// </summary>
        private static bool CorrectHealthState(Pawn pawn)
        {
            Pawn_HealthTracker tracker = pawn?.health;
            if (tracker is null || HealthStateField is null)
            {
                return false;
            }

            PawnHealthState liveState = PawnHealthState.Mobile;
            try
            {
                liveState = tracker.ShouldBeDowned() ? PawnHealthState.Down : PawnHealthState.Mobile;
            }
            catch
            {
                // If ShouldBeDowned throws, Down is used as the fallback.
                liveState = PawnHealthState.Down;
            }

            // Returns false when the state already matches, so the result reports only a real
            // change.
            if (tracker.State == liveState)
            {
                return false;
            }

            HealthStateField.SetValue(tracker, liveState);
            return true;
        }

        /// <summary>
        /// Vital parts are matched by these four defNames, ignoring case.
        /// </summary>
        private static bool IsVitalPart(BodyPartRecord part)
        {
            string defName = part?.def?.defName;
            return string.Equals(defName, "Brain", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(defName, "Heart", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(defName, "Head", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(defName, "Neck", StringComparison.OrdinalIgnoreCase);
        }

        private static bool ContainsDefName(List<string> defNames, string value)
        {
            // A null or empty value never matches.
            if (string.IsNullOrEmpty(value) || defNames == null)
            {
                return false;
            }

            for (int i = 0; i < defNames.Count; i++)
            {
                if (string.Equals(defNames[i], value, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
