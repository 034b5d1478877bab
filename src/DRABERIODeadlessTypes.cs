/*
 * The small shared types of the protection system: the strength scale that entry points are
 * compared against, the hooked entry points, the plan a pawn resolves to, the context and decision
 * that flow through the interceptor chain, and the interface other add-ons implement to join it.
 */
using Verse;

namespace DRABERIO.Deadless
{
    /// <summary>
    /// Ordered from weakest to strongest; the numeric values 0 to 4 are what ResolveStrength clamps
    /// to and what the dispatcher compares.
    /// </summary>
    public enum DRABERIODeadlessInterceptStrength
    {
        Off,
        Standard,
        Strong,
        Aggressive,
        Absolute
    }

    public enum DRABERIODeadlessEntryPoint
    {
        ShouldBeDead,
        SetDead,
        PawnKill,
        CheckForStateChange,
        NotifyCorpseDestroyed,
        PawnDestroy,
        ThingDestroy,
        ThingDiscard,
        PawnDespawn,
        CorpsePostDestroy
    }

    /// <summary>
    /// Active follows from the strength, so a plan built with only Profile, Strength and Source
    /// counts as active unless its strength is Off.
    /// </summary>
    public struct DRABERIODeadlessProtectionPlan
    {
        public DRABERIODeadlessProfileDef Profile;
        public DRABERIODeadlessInterceptStrength Strength;
        public string Source;

        public bool Active => Strength > DRABERIODeadlessInterceptStrength.Off;
    }

    public sealed class DRABERIODeadlessContext
    {
        public DRABERIODeadlessContext(
            Pawn pawn,
            DRABERIODeadlessEntryPoint entryPoint,
            DRABERIODeadlessInterceptStrength strength,
            DRABERIODeadlessProfileDef profile,
            string source)
        {
            Pawn = pawn;
            EntryPoint = entryPoint;
            Strength = strength;
            Profile = profile;
            Source = source;
        }

        public Pawn Pawn { get; }
        public DRABERIODeadlessEntryPoint EntryPoint { get; }
        public DRABERIODeadlessInterceptStrength Strength { get; }
        public DRABERIODeadlessProfileDef Profile { get; }
        public string Source { get; }
    }

    /// <summary>
    /// Intercept blocks the game call; Pass lets it run while later interceptors may still change
    /// that; ForcePass lets it run and ends the chain.
    /// </summary>
    public enum DRABERIODeadlessDecisionKind
    {
        Intercept,
        Pass,
        ForcePass
    }

    public struct DRABERIODeadlessDecision
    {
        public DRABERIODeadlessDecisionKind Kind;
        public string Reason;

        public static DRABERIODeadlessDecision Intercept(string reason) =>
            new DRABERIODeadlessDecision { Kind = DRABERIODeadlessDecisionKind.Intercept, Reason = reason };

        public static DRABERIODeadlessDecision Pass(string reason) =>
            new DRABERIODeadlessDecision { Kind = DRABERIODeadlessDecisionKind.Pass, Reason = reason };

        public static DRABERIODeadlessDecision ForcePass(string reason) =>
            new DRABERIODeadlessDecision { Kind = DRABERIODeadlessDecisionKind.ForcePass, Reason = reason };
    }

    /// <summary>
    /// Interceptors run in ascending Priority and receive the decision so far.
    /// </summary>
    public interface IUKFSDeadlessInterceptor
    {
        int Priority { get; }

        DRABERIODeadlessDecision Evaluate(DRABERIODeadlessContext context, DRABERIODeadlessDecision current);
    }
}
