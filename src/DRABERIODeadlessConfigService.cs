/*
 * Decides whether, and how strongly, a pawn is protected by merging three sources: an explicit
 * registration in the game component, mod extensions on the pawn's defs, and data-defined profiles
 * matched against the pawn. Settings and profiles load lazily on first use from the def database
 * and then stay fixed for the process, since the private initialized flag is only ever set to
 * true. Only the profile-matching result is cached per pawn, for a configured number of ticks.
 * Registration and extension lookups run on every call. InvalidatePawn drops a pawn's cached
 * result so that a change to its traits, gear or faction takes effect at once.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace DRABERIO.Deadless
{
    internal static class DRABERIODeadlessConfigService
    {
        /// <summary>
        /// Used when no config def is loaded or loading throws. enabled is false here, so
        /// TryResolveForPawn then reports no protection for any pawn.
        /// </summary>
        private static readonly DRABERIODeadlessConfigDef FallbackConfig = new DRABERIODeadlessConfigDef
        {
            defName = "DRABERIODeadless_RuntimeFallbackConfig",
            enabled = false,
            fallbackStrength = DRABERIODeadlessInterceptStrength.Standard,
            carrierCacheTicks = 120
        };

        /// <summary>
        /// Holds the enabled profiles whose strength is not Off, in def database order. That order
        /// decides ties during matching and supplies the last fallback in ResolveProfile.
        /// </summary>
        private static readonly List<DRABERIODeadlessProfileDef> ActiveProfiles =
            new List<DRABERIODeadlessProfileDef>();

        /// <summary>
        /// Maps caller keys to profiles, ignoring case. The first profile to claim a key keeps it.
        /// </summary>
        private static readonly Dictionary<
            string,
            DRABERIODeadlessProfileDef
        > ProfilesByCaller = new Dictionary<
            string,
            DRABERIODeadlessProfileDef
        >(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Per-pawn results of profile matching, misses included, keyed by thingIDNumber.
        /// </summary>
        private static readonly Dictionary<int, CarrierCacheEntry> CarrierCacheByPawn =
            new Dictionary<int, CarrierCacheEntry>();

        private static bool initialized;
        private static DRABERIODeadlessConfigDef config;

        /// <summary>
        /// Every read triggers the one-time load first, so settings are never read before the defs
        /// are consulted.
        /// </summary>
        public static DRABERIODeadlessConfigDef Config
        {
            get
            {
                EnsureInitialized();
                return config ?? FallbackConfig;
            }
        }

        public static bool Enabled => Config.enabled;

        /// <summary>
        /// Extra logging needs both the game's dev mode and the config flag.
        /// </summary>
        public static bool VerboseLogging => Prefs.DevMode && Config.verboseLogging;

        /// <summary>
        /// Only the profile-matching cache depends on pawn state. Registration and extension
        /// results are recomputed on each call, so they need no invalidation.
        /// </summary>
        public static void InvalidatePawn(Pawn pawn)
        {
            if (pawn != null)
            {
                CarrierCacheByPawn.Remove(pawn.thingIDNumber);
            }
        }

        /// <summary>
        /// Tries the sources in a fixed order: registration, then def extensions when
        /// enableDefExtensions is set, then data profiles. A later source replaces the current plan
        /// only when it is strictly stronger, so ties keep the earlier source. For example, a
        /// registration and a matching profile of the same strength leave the registration plan in
        /// place, while a stronger profile replaces it.
        /// </summary>
        public static bool TryResolveForPawn(
            Pawn pawn,
            out DRABERIODeadlessProtectionPlan plan)
        {
            plan = default;
            if (pawn == null || !Enabled)
            {
                return false;
            }

            bool found = false;
            // A null Instance just skips this source.
            if (DRABERIODeadlessRegistry.Instance != null
                && DRABERIODeadlessRegistry.Instance.TryGetRegistrationPlan(pawn, out DRABERIODeadlessProtectionPlan explicitPlan))
            {
                plan = explicitPlan;
                found = true;
            }

            if (Config.enableDefExtensions
                && TryResolveExtensionPlan(pawn, out DRABERIODeadlessProtectionPlan extensionPlan)
                && (!found || extensionPlan.Strength > plan.Strength))
            {
                plan = extensionPlan;
                found = true;
            }

            if (TryResolveCarrierPlan(pawn, out DRABERIODeadlessProtectionPlan carrierPlan)
                && (!found || carrierPlan.Strength > plan.Strength))
            {
                plan = carrierPlan;
                found = true;
            }

            // The out plan is still filled when the winning plan is inactive, but the result is
            // false.
            return found && plan.Active;
        }

        /// <summary>
        /// Falls through four choices in order. First the named profile, if it exists and is
        /// enabled. Then the profile mapped to callerKey. Then the config's defaultApiProfile, if
        /// enabled. Last, the first active profile. Returns null only when all of these fail and no
        /// profile is active. The named and default lookups check enabled but not strength, so they
        /// can return a profile with strength Off; the caller map and the last fallback never do.
        /// </summary>
        public static DRABERIODeadlessProfileDef ResolveProfile(
            string profileDefName,
            string callerKey)
        {
            EnsureInitialized();

            if (!string.IsNullOrEmpty(profileDefName))
            {
                DRABERIODeadlessProfileDef requested =
                    DefDatabase<DRABERIODeadlessProfileDef>.GetNamedSilentFail(profileDefName);
                if (requested != null && requested.enabled)
                {
                    return requested;
                }
            }

            // The lookup ignores case but uses callerKey as given, while stored keys were trimmed.
            if (!string.IsNullOrEmpty(callerKey)
                && ProfilesByCaller.TryGetValue(callerKey, out DRABERIODeadlessProfileDef callerProfile))
            {
                return callerProfile;
            }

            if (!string.IsNullOrEmpty(Config.defaultApiProfile))
            {
                DRABERIODeadlessProfileDef defaultProfile =
                    DefDatabase<DRABERIODeadlessProfileDef>.GetNamedSilentFail(Config.defaultApiProfile);
                if (defaultProfile != null && defaultProfile.enabled)
                {
                    return defaultProfile;
                }
            }

            return ActiveProfiles.Count > 0 ? ActiveProfiles[0] : null;
        }

        /// <summary>
        /// A non-negative override is clamped to the numeric range 0 to 4 and cast to the enum, so
        /// 7 becomes 4 and 2 stays 2. Any negative value means no override: the profile's strength
        /// applies, or fallbackStrength when profile is null.
        /// </summary>
        public static DRABERIODeadlessInterceptStrength ResolveStrength(
            DRABERIODeadlessProfileDef profile,
            int strengthOverride)
        {
            if (strengthOverride >= 0)
            {
                return (DRABERIODeadlessInterceptStrength)Math.Max(
                    (int)DRABERIODeadlessInterceptStrength.Off,
                    Math.Min((int)DRABERIODeadlessInterceptStrength.Absolute, strengthOverride));
            }

            return profile?.interceptStrength ?? Config.fallbackStrength;
        }

        /// <summary>
        /// True when any non-empty token appears anywhere in source, ignoring case; for example,
        /// token abc matches source xABCy. A null profile, a null token list or an empty source
        /// gives false.
        /// </summary>
        public static bool SourceBypasses(DRABERIODeadlessProfileDef profile, string source)
        {
            if (profile == null
                || string.IsNullOrEmpty(source)
                || profile.sourceBypassContains == null)
            {
                return false;
            }

            for (int i = 0; i < profile.sourceBypassContains.Count; i++)
            {
                string token = profile.sourceBypassContains[i];
                if (!string.IsNullOrEmpty(token)
                    && source.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Loads the first config def and every usable profile, once per process.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (initialized)
            {
                return;
            }

            // Marking the flag before loading means a throw is not retried on later calls. The
            // catch then leaves the disabled fallback config and empty profile lists.
            initialized = true;
            ActiveProfiles.Clear();
            ProfilesByCaller.Clear();

            try
            {
                var configs = DefDatabase<DRABERIODeadlessConfigDef>.AllDefsListForReading;
                // Only the first loaded config def counts; any others are ignored.
                config = configs != null && configs.Count > 0 ? configs[0] : FallbackConfig;

                var profiles = DefDatabase<DRABERIODeadlessProfileDef>.AllDefsListForReading;
                if (profiles != null)
                {
                    for (int i = 0; i < profiles.Count; i++)
                    {
                        DRABERIODeadlessProfileDef profile = profiles[i];
                        // Disabled profiles and those with strength Off never enter the active
                        // list, so they are never matched automatically or mapped to caller keys.
                        if (profile == null || !profile.enabled
                            || profile.interceptStrength == DRABERIODeadlessInterceptStrength.Off)
                        {
                            continue;
                        }

                        ActiveProfiles.Add(profile);
                        RegisterCallerKeys(profile);
                    }
                }
            }
            catch (Exception ex)
            {
                config = FallbackConfig;
                ActiveProfiles.Clear();
                ProfilesByCaller.Clear();
                Log.Warning("[DRABERIO-deadless] config initialization failed: " + ex.Message);
            }
        }

        private static void RegisterCallerKeys(DRABERIODeadlessProfileDef profile)
        {
            if (profile.callerKeys == null)
            {
                return;
            }

            for (int i = 0; i < profile.callerKeys.Count; i++)
            {
                string key = profile.callerKeys[i];
                // Blank keys are skipped and keys are stored trimmed. A key that is already
                // claimed keeps its earlier profile, and the ContainsKey check stops Add from
                // throwing on the duplicate.
                if (!string.IsNullOrWhiteSpace(key)
                    && !ProfilesByCaller.ContainsKey(key.Trim()))
                {
                    ProfilesByCaller.Add(key.Trim(), profile);
                }
            }
        }

        /// <summary>
        /// Serves profile matching from the cache while an entry is at most carrierCacheTicks old,
        /// and caches misses as well as hits. For example, with 120 ticks an entry written at tick
        /// 1000 is reused through tick 1120 and recomputed at tick 1121 or at any tick before 1000.
        /// </summary>
        private static bool TryResolveCarrierPlan(
            Pawn pawn,
            out DRABERIODeadlessProtectionPlan plan)
        {
            plan = default;
            int tick = Find.TickManager?.TicksGame ?? 0;
            // A value of 0 turns caching off entirely, and negative values are treated as 0.
            int maxAge = Math.Max(0, Config.carrierCacheTicks);
            int id = pawn.thingIDNumber;
            if (maxAge > 0 && CarrierCacheByPawn.TryGetValue(id, out CarrierCacheEntry cached)
                && tick >= cached.Tick && tick - cached.Tick <= maxAge)
            {
                plan = cached.Plan;
                return cached.Matched;
            }

            bool result = TryResolveCarrierPlanUncached(pawn, out plan);
            if (maxAge > 0)
            {
                // Once the cache holds more than 512 entries, the whole cache is dropped before
                // this insert. This bounds memory at the cost of recomputing for every pawn.
                if (CarrierCacheByPawn.Count > 512)
                {
                    CarrierCacheByPawn.Clear();
                }

                CarrierCacheByPawn[id] = new CarrierCacheEntry
                {
                    Tick = tick,
                    Plan = plan,
                    Matched = result
                };
            }

            return result;
        }

        /// <summary>
        /// Picks the strongest active profile that meets three conditions: its scope fits the pawn,
        /// the pawn carries none of its exclusions, and it protects the pawn either by a blanket
        /// flag or by a carrier. Only a strictly stronger profile replaces the current best, so
        /// among equal strengths the earliest one in ActiveProfiles wins.
        /// </summary>
        private static bool TryResolveCarrierPlanUncached(
            Pawn pawn,
            out DRABERIODeadlessProtectionPlan plan)
        {
            plan = default;
            EnsureInitialized();

            DRABERIODeadlessProfileDef bestProfile = null;
            DRABERIODeadlessInterceptStrength bestStrength =
                DRABERIODeadlessInterceptStrength.Off;
            string bestSource = null;

            for (int i = 0; i < ActiveProfiles.Count; i++)
            {
                DRABERIODeadlessProfileDef profile = ActiveProfiles[i];
                // A profile without HasAnyAutoRule is never matched here, though it can still be
                // reached by name or caller key.
                if (profile == null || !profile.HasAnyAutoRule
                    || !MatchesPawnScope(pawn, profile)
                    || HasAnyExclusion(pawn, profile))
                {
                    continue;
                }

                // The blanket flags are checked first, so the carrier list scans in HasCarrier run
                // only when no flag applies.
                bool carrierMatched =
                    profile.protectAllMatchingPawns
                    || (profile.protectPlayerColonists && pawn.IsColonist)
                    || (profile.protectPlayerFaction && pawn.Faction == Faction.OfPlayer)
                    || HasCarrier(pawn, profile);
                if (!carrierMatched || profile.interceptStrength <= bestStrength)
                {
                    continue;
                }

                bestProfile = profile;
                bestStrength = profile.interceptStrength;
                bestSource = "xml-profile:" + profile.defName;
            }

            if (bestProfile == null || bestStrength == DRABERIODeadlessInterceptStrength.Off)
            {
                return false;
            }

            plan = new DRABERIODeadlessProtectionPlan
            {
                Profile = bestProfile,
                Strength = bestStrength,
                Source = bestSource
            };
            return true;
        }

        /// <summary>
        /// Checks mod extensions on the pawn's race, kind and faction, then on each gene, hediff,
        /// trait, worn apparel and equipment def, keeping the strongest. Only a strictly stronger
        /// extension replaces the best, so ties go to the earlier source in this order; a race
        /// extension beats an equally strong apparel one. This result is not cached.
        /// </summary>
        private static bool TryResolveExtensionPlan(
            Pawn pawn,
            out DRABERIODeadlessProtectionPlan plan)
        {
            plan = default;
            DRABERIODeadlessProfileDef bestProfile = null;
            DRABERIODeadlessInterceptStrength bestStrength = DRABERIODeadlessInterceptStrength.Off;
            string bestSource = null;

            TryTakeExtension(
                pawn.def, pawn, "race", ref bestProfile, ref bestStrength, ref bestSource);
            TryTakeExtension(
                pawn.kindDef, pawn, "pawnKind", ref bestProfile, ref bestStrength, ref bestSource);
            TryTakeExtension(
                pawn.Faction?.def, pawn, "faction", ref bestProfile, ref bestStrength, ref bestSource);

            List<Gene> genes = pawn.genes?.GenesListForReading;
            if (genes != null)
            {
                for (int i = 0; i < genes.Count; i++)
                {
                    TryTakeExtension(
                        genes[i]?.def, pawn, "gene", ref bestProfile, ref bestStrength, ref bestSource);
                }
            }

            List<Hediff> hediffs = pawn.health?.hediffSet?.hediffs;
            if (hediffs != null)
            {
                for (int i = 0; i < hediffs.Count; i++)
                {
                    TryTakeExtension(
                        hediffs[i]?.def, pawn, "hediff", ref bestProfile, ref bestStrength, ref bestSource);
                }
            }

            List<Trait> traits = pawn.story?.traits?.allTraits;
            if (traits != null)
            {
                for (int i = 0; i < traits.Count; i++)
                {
                    TryTakeExtension(
                        traits[i]?.def, pawn, "trait", ref bestProfile, ref bestStrength, ref bestSource);
                }
            }

            List<Apparel> apparel = pawn.apparel?.WornApparel;
            if (apparel != null)
            {
                for (int i = 0; i < apparel.Count; i++)
                {
                    TryTakeExtension(
                        apparel[i]?.def, pawn, "apparel", ref bestProfile, ref bestStrength, ref bestSource);
                }
            }

            List<ThingWithComps> equipment = pawn.equipment?.AllEquipmentListForReading;
            if (equipment != null)
            {
                for (int i = 0; i < equipment.Count; i++)
                {
                    TryTakeExtension(
                        equipment[i]?.def, pawn, "equipment", ref bestProfile, ref bestStrength, ref bestSource);
                }
            }

            if (bestProfile == null || bestStrength == DRABERIODeadlessInterceptStrength.Off)
            {
                return false;
            }

            plan = new DRABERIODeadlessProtectionPlan
            {
                Profile = bestProfile,
                Strength = bestStrength,
                Source = bestSource
            };
            return true;
        }

        /// <summary>
        /// Each extension names its profile through ResolveProfile, so an unknown or disabled name
        /// falls back to the caller key, then the default profile, then the first active profile,
        /// rather than failing. The chosen profile must still fit the pawn's scope and have no
        /// exclusion the pawn carries.
        /// </summary>
        private static void TryTakeExtension(
            Def def,
            Pawn pawn,
            string sourceKind,
            ref DRABERIODeadlessProfileDef bestProfile,
            ref DRABERIODeadlessInterceptStrength bestStrength,
            ref string bestSource)
        {
            DRABERIODeadlessCarrierExtension extension =
                def?.GetModExtension<DRABERIODeadlessCarrierExtension>();
            if (extension == null || !extension.enabled)
            {
                return;
            }

            DRABERIODeadlessProfileDef profile = ResolveProfile(
                extension.profileDefName,
                extension.callerKey);
            if (profile == null || !profile.enabled || !MatchesPawnScope(pawn, profile)
                || HasAnyExclusion(pawn, profile))
            {
                return;
            }

            // With overrideStrength set, the extension's own strength is used. Otherwise
            // ResolveStrength with -1 returns the profile's strength.
            DRABERIODeadlessInterceptStrength strength = extension.overrideStrength
                ? extension.interceptStrength
                : ResolveStrength(profile, -1);
            if (strength <= DRABERIODeadlessInterceptStrength.Off || strength <= bestStrength)
            {
                return;
            }

            bestProfile = profile;
            bestStrength = strength;
            // The source reads defExtension, then the kind of def such as trait, then the def
            // name, all joined by colons.
            bestSource = "defExtension:" + sourceKind + ":" + def.defName;
        }

        /// <summary>
        /// The category flags act as vetoes: a humanlike pawn fails unless targetHumanlike is set,
        /// and likewise for animals and mechanoids. A pawn in none of these categories, or with no
        /// race properties, passes this stage. After that, each non-empty target list must contain
        /// the pawn's matching def name; an empty or null list places no limit.
        /// </summary>
        private static bool MatchesPawnScope(Pawn pawn, DRABERIODeadlessProfileDef profile)
        {
            if (pawn == null || profile == null)
            {
                return false;
            }

            RaceProperties race = pawn.RaceProps;
            if (race != null)
            {
                if (race.Humanlike && !profile.targetHumanlike)
                {
                    return false;
                }

                if (race.Animal && !profile.targetAnimals)
                {
                    return false;
                }

                if (race.IsMechanoid && !profile.targetMechanoids)
                {
                    return false;
                }
            }

            if (HasItems(profile.targetRaceDefNames)
                && !ContainsDefName(profile.targetRaceDefNames, pawn.def?.defName))
            {
                return false;
            }

            if (HasItems(profile.targetPawnKindDefNames)
                && !ContainsDefName(profile.targetPawnKindDefNames, pawn.kindDef?.defName))
            {
                return false;
            }

            // A pawn with no faction has no name to match, so it fails whenever
            // targetFactionDefNames is non-empty.
            return !HasItems(profile.targetFactionDefNames)
                || ContainsDefName(
                    profile.targetFactionDefNames,
                    pawn.Faction?.def?.defName);
        }

        /// <summary>
        /// A single match in any one carrier list qualifies the pawn. Null or empty lists add
        /// nothing.
        /// </summary>
        private static bool HasCarrier(Pawn pawn, DRABERIODeadlessProfileDef profile)
        {
            return HasGeneCarrier(pawn, profile.carrierGeneDefNames)
                || HasHediffCarrier(pawn, profile.carrierHediffDefNames)
                || HasTraitCarrier(pawn, profile.carrierTraitDefNames)
                || HasApparelCarrier(pawn, profile.carrierApparelDefNames)
                || HasEquipmentCarrier(pawn, profile.carrierEquipmentDefNames)
                || ContainsDefName(profile.carrierRaceDefNames, pawn.def?.defName)
                || ContainsDefName(profile.carrierPawnKindDefNames, pawn.kindDef?.defName)
                || ContainsDefName(profile.carrierFactionDefNames, pawn.Faction?.def?.defName);
        }

        /// <summary>
        /// Uses the same checks against the exclude lists. One hit removes the profile from
        /// consideration for this pawn.
        /// </summary>
        private static bool HasAnyExclusion(Pawn pawn, DRABERIODeadlessProfileDef profile)
        {
            return HasGeneCarrier(pawn, profile.excludeGeneDefNames)
                || HasHediffCarrier(pawn, profile.excludeHediffDefNames)
                || HasTraitCarrier(pawn, profile.excludeTraitDefNames)
                || HasApparelCarrier(pawn, profile.excludeApparelDefNames)
                || HasEquipmentCarrier(pawn, profile.excludeEquipmentDefNames)
                || ContainsDefName(profile.excludeRaceDefNames, pawn.def?.defName)
                || ContainsDefName(profile.excludePawnKindDefNames, pawn.kindDef?.defName)
                || ContainsDefName(profile.excludeFactionDefNames, pawn.Faction?.def?.defName);
        }

        /// <summary>
        /// Like the other carrier checks, an empty name list returns false before the pawn's
        /// collection is read. A null pawn.genes also counts as no match.
        /// </summary>
        private static bool HasGeneCarrier(Pawn pawn, List<string> defNames)
        {
            if (!HasItems(defNames) || pawn.genes == null)
            {
                return false;
            }

            var genes = pawn.genes.GenesListForReading;
            for (int i = 0; i < genes.Count; i++)
            {
                if (ContainsDefName(defNames, genes[i]?.def?.defName))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool HasHediffCarrier(Pawn pawn, List<string> defNames)
        {
            if (!HasItems(defNames))
            {
                return false;
            }

            var hediffs = pawn.health?.hediffSet?.hediffs;
            if (hediffs == null)
            {
                return false;
            }

            for (int i = 0; i < hediffs.Count; i++)
            {
                if (ContainsDefName(defNames, hediffs[i]?.def?.defName))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool HasTraitCarrier(Pawn pawn, List<string> defNames)
        {
            if (!HasItems(defNames) || pawn.story?.traits?.allTraits == null)
            {
                return false;
            }

            var traits = pawn.story.traits.allTraits;
            for (int i = 0; i < traits.Count; i++)
            {
                if (ContainsDefName(defNames, traits[i]?.def?.defName))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool HasApparelCarrier(Pawn pawn, List<string> defNames)
        {
            if (!HasItems(defNames) || pawn.apparel?.WornApparel == null)
            {
                return false;
            }

            var apparel = pawn.apparel.WornApparel;
            for (int i = 0; i < apparel.Count; i++)
            {
                if (ContainsDefName(defNames, apparel[i]?.def?.defName))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool HasEquipmentCarrier(Pawn pawn, List<string> defNames)
        {
            if (!HasItems(defNames) || pawn.equipment?.AllEquipmentListForReading == null)
            {
                return false;
            }

            var equipment = pawn.equipment.AllEquipmentListForReading;
            for (int i = 0; i < equipment.Count; i++)
            {
                if (ContainsDefName(defNames, equipment[i]?.def?.defName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares with ordinal rules ignoring case, so Human matches human. A null or empty value
        /// never matches, which also covers pawns lacking a kind or a faction.
        /// </summary>
        private static bool ContainsDefName(List<string> defNames, string value)
        {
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

        private static bool HasItems<T>(List<T> values)
        {
            return values != null && values.Count > 0;
        }

        /// <summary>
        /// Matched is stored beside Plan so that a cached miss returns false without running the
        /// match again.
        /// </summary>
        private struct CarrierCacheEntry
        {
            public int Tick;
            public DRABERIODeadlessProtectionPlan Plan;
            public bool Matched;
        }
    }
}
