/*
 * Starts the mod once as the game does (defs from the mod's Defs/ XML, then the static
 * constructors that apply the patches), and gives each test a new game, fresh pawns and the
 * console output. Defs a test adds are dropped afterwards and the settings reloaded.
 */
using System;
using System.IO;
using System.Reflection;
using DRABERIO.Deadless;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRABERIO.Deadless.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the constructor and Dispose frame every test
    /// while the static constructor runs once; parallel runs are off because this state is
    /// process-wide.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected static readonly ThingDef Human = new ThingDef { defName = "Human", race = new RaceProperties { Humanlike = true } };
        protected static readonly BodyPartRecord Heart = new BodyPartRecord { def = new BodyPartDef { defName = "Heart", vital = true } };
        /// <summary>
        /// Not vital, with 10 hit points: a wound of 5 or more downs the pawn, and no severity on
        /// it kills.
        /// </summary>
        protected static readonly BodyPartRecord Leg = new BodyPartRecord { def = new BodyPartDef { defName = "Leg" } };

        protected readonly StringWriter Output = new StringWriter();
        private readonly TextWriter console = Console.Out;
        /// <summary>
        /// Counted when the test starts, after the mod's own profiles are loaded; Dispose trims
        /// back to this length, so test profiles must only be appended.
        /// </summary>
        private readonly int profileCount = DefDatabase<DRABERIODeadlessProfileDef>.AllDefsListForReading.Count;

        static HostTest()
        {
            string root = Path.GetDirectoryName(typeof(DRABERIODeadlessConfigDef).Assembly.Location);
            // Climbs from the test assembly's folder until one holds Defs/; if none does, root
            // becomes null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(root, "Defs")))
            {
                root = Path.GetDirectoryName(root);
            }

            ModHost.LoadDefs(Path.Combine(root, "Defs"));
            ModHost.RunStaticConstructors();
        }

        protected HostTest()
        {
            // A fresh Game per test gives a new registry Instance, so earlier registrations are
            // gone, and a tick counter back at 0.
            Current.Game = new Game();
            Prefs.DevMode = false;
            Console.SetOut(Output);
        }

        /// <summary>
        /// Throws if no config def was loaded from Defs/.
        /// </summary>
        protected static DRABERIODeadlessConfigDef Config => DefDatabase<DRABERIODeadlessConfigDef>.AllDefsListForReading[0];

        public void Dispose()
        {
            Console.SetOut(console);
            var profiles = DefDatabase<DRABERIODeadlessProfileDef>.AllDefsListForReading;
            profiles.RemoveRange(profileCount, profiles.Count - profileCount);
            Reload();
        }

        /// <summary>
        /// The settings load once per process; tests that change defs load them again.
        /// </summary>
        protected static void Reload()
        {
            // Clears the service's private initialized flag by name; if that field is renamed,
            // GetField returns null and this line throws.
            typeof(DRABERIODeadlessConfigService)
                .GetField("initialized", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, false);
        }

        protected static DRABERIODeadlessProfileDef AddProfile(DRABERIODeadlessProfileDef profile)
        {
            DefDatabase<DRABERIODeadlessProfileDef>.Add(profile);
            // Reloads after adding so the next settings load includes the new profile.
            Reload();
            return profile;
        }

        /// <summary>
        /// Spawned and humanlike but with no faction, so IsColonist is false.
        /// </summary>
        protected static Pawn NewPawn() => new Pawn { def = Human, Spawned = true };

        protected static Pawn Registered(DRABERIODeadlessInterceptStrength strength, string profile = null)
        {
            Pawn pawn = NewPawn();
            Assert.True(DRABERIODeadlessApi.RegisterPawn(pawn, "test", profile, strength));
            return pawn;
        }

        protected static Hediff_Injury Wound(Pawn pawn, BodyPartRecord part, float severity)
        {
            var injury = new Hediff_Injury { Part = part, Severity = severity };
            // AddHediff checks the health state at once, so by the stub's rules Wound(pawn, Heart,
            // 10) kills and Wound(pawn, Leg, 5) downs, unless a patch intervenes.
            pawn.health.AddHediff(injury);
            return injury;
        }

        protected sealed class Interceptor : IUKFSDeadlessInterceptor
        {
            private readonly Func<DRABERIODeadlessContext, DRABERIODeadlessDecision, DRABERIODeadlessDecision> evaluate;

            public Interceptor(int priority, Func<DRABERIODeadlessContext, DRABERIODeadlessDecision, DRABERIODeadlessDecision> evaluate)
            {
                Priority = priority;
                this.evaluate = evaluate;
            }

            public int Priority { get; }

            public DRABERIODeadlessDecision Evaluate(DRABERIODeadlessContext context, DRABERIODeadlessDecision current) => evaluate(context, current);
        }
    }
}
