/*
 * Defines the data for one protection rule profile, plus a def extension that names a profile and
 * a strength. The profile's lists and flags are loaded from XML defs. The dispatcher asks the
 * profile whether an entry point is enabled. The recovery service reads the resurrection, healing,
 * vital-floor and hediff-removal settings when it stabilizes a pawn. ConfigErrors reports negative
 * numeric settings at def load.
 */
using System.Collections.Generic;
using Verse;

namespace DRABERIO.Deadless
{
    public sealed class DRABERIODeadlessProfileDef : Def
    {
        public bool enabled = true;
        /// <summary>
        /// The default strength is Standard. Which entry points each strength can reach is decided
        /// by the dispatcher's StrengthAllows, not here.
        /// </summary>
        public DRABERIODeadlessInterceptStrength interceptStrength = DRABERIODeadlessInterceptStrength.Standard;

        public List<string> callerKeys = new List<string>();

        public List<string> carrierGeneDefNames = new List<string>();
        public List<string> carrierHediffDefNames = new List<string>();
        public List<string> carrierTraitDefNames = new List<string>();
        public List<string> carrierApparelDefNames = new List<string>();
        public List<string> carrierEquipmentDefNames = new List<string>();
        public List<string> carrierRaceDefNames = new List<string>();
        public List<string> carrierPawnKindDefNames = new List<string>();
        public List<string> carrierFactionDefNames = new List<string>();

        public List<string> targetRaceDefNames = new List<string>();
        public List<string> targetPawnKindDefNames = new List<string>();
        public List<string> targetFactionDefNames = new List<string>();

        public List<string> excludeGeneDefNames = new List<string>();
        public List<string> excludeHediffDefNames = new List<string>();
        public List<string> excludeTraitDefNames = new List<string>();
        public List<string> excludeApparelDefNames = new List<string>();
        public List<string> excludeEquipmentDefNames = new List<string>();
        public List<string> excludeRaceDefNames = new List<string>();
        public List<string> excludePawnKindDefNames = new List<string>();
        public List<string> excludeFactionDefNames = new List<string>();

        public bool protectAllMatchingPawns;
        public bool protectPlayerColonists;
        public bool protectPlayerFaction;
        public bool targetHumanlike = true;
        public bool targetAnimals = true;
        public bool targetMechanoids = true;

        /// <summary>
        /// These are entry-point filters. A non-empty enabled list acts as an allow-list, and the
        /// disabled list overrides it; see IsEntryPointEnabled.
        /// </summary>
        public List<DRABERIODeadlessEntryPoint> enabledEntryPoints = new List<DRABERIODeadlessEntryPoint>();
        public List<DRABERIODeadlessEntryPoint> disabledEntryPoints = new List<DRABERIODeadlessEntryPoint>();
        public List<string> sourceBypassContains = new List<string>();

        public int recoveryWindowTicks = 180;
        /// <summary>
        /// recoveryHealAmount is one pool spread across injuries in a single stabilization.
        /// vitalPartHealthFloor is the health vital parts are kept above. The recovery service
        /// clamps both to at least 0 when it uses them.
        /// </summary>
        public float recoveryHealAmount = 18f;
        public float vitalPartHealthFloor = 1f;
        public bool resurrectIfDead = true;
        public bool restoreMissingParts;
        public bool removeDiedThoughts = true;
        public bool dontSpawnOnResurrection;
        public bool correctHealthState = true;
        public bool healVitalParts = true;
        public bool healAllInjuries = true;
        public bool fullHealOnRecover;
        public List<string> removeHediffDefNamesOnRecover = new List<string>();
        public bool allowLegitimateDespawn = true;
        public bool verboseLogging;

        /// <summary>
        /// True when at least one carrier list has entries. Null lists count as empty.
        /// </summary>
        public bool HasAnyCarrierRule =>
            HasItems(carrierGeneDefNames) ||
            HasItems(carrierHediffDefNames) ||
            HasItems(carrierTraitDefNames) ||
            HasItems(carrierApparelDefNames) ||
            HasItems(carrierEquipmentDefNames) ||
            HasItems(carrierRaceDefNames) ||
            HasItems(carrierPawnKindDefNames) ||
            HasItems(carrierFactionDefNames);

        /// <summary>
        /// Adds the three blanket flags to the carrier check, so a profile with no carrier lists
        /// still counts when any of those flags is set.
        /// </summary>
        public bool HasAnyAutoRule =>
            HasAnyCarrierRule ||
            protectAllMatchingPawns ||
            protectPlayerColonists ||
            protectPlayerFaction;

        /// <summary>
        /// Yields the base Def errors first, then one message per negative setting. For example,
        /// recoveryHealAmount = -5 with the other values valid adds exactly one error.
        /// </summary>
        public override IEnumerable<string> ConfigErrors()
        {
            foreach (string error in base.ConfigErrors())
            {
                yield return error;
            }

            if (recoveryWindowTicks < 0)
            {
                yield return "recoveryWindowTicks must be >= 0.";
            }

            if (recoveryHealAmount < 0f)
            {
                yield return "recoveryHealAmount must be >= 0.";
            }

            if (vitalPartHealthFloor < 0f)
            {
                yield return "vitalPartHealthFloor must be >= 0.";
            }
        }

        internal bool HasExplicitEntryPointList()
        {
            return HasItems(enabledEntryPoints);
        }

        /// <summary>
        /// The disabled list is checked first and vetoes. Otherwise a null or empty enabled list
        /// allows every entry point. Example: enabled=[SetDead] gives PawnKill false; enabled=[]
        /// with disabled=[PawnKill] gives PawnKill false and SetDead true.
        /// </summary>
        internal bool IsEntryPointEnabled(DRABERIODeadlessEntryPoint entryPoint)
        {
            if (ContainsEntryPoint(disabledEntryPoints, entryPoint))
            {
                return false;
            }

            return !HasExplicitEntryPointList() || ContainsEntryPoint(enabledEntryPoints, entryPoint);
        }

        private static bool ContainsEntryPoint(List<DRABERIODeadlessEntryPoint> values, DRABERIODeadlessEntryPoint entryPoint)
        {
            return values != null && values.Contains(entryPoint);
        }

        /// <summary>
        /// Null and empty both count as having no items, so a list set to null behaves like an
        /// empty one.
        /// </summary>
        private static bool HasItems<T>(List<T> values)
        {
            return values != null && values.Count > 0;
        }
    }

    /// <summary>
    /// An extension that can be attached to any def. It names a profile and carries its own
    /// strength, an override flag, an enabled flag and a caller key string.
    /// </summary>
    public sealed class DRABERIODeadlessCarrierExtension : DefModExtension
    {
        public string profileDefName;
        public bool overrideStrength;
        public bool enabled = true;
        public string callerKey = "xml-extension";
        public DRABERIODeadlessInterceptStrength interceptStrength = DRABERIODeadlessInterceptStrength.Standard;
    }
}
