/*
 * Does the game's part of starting the mod, and no more: loads the mod DLL from Assemblies/, its
 * Defs/ XML, runs its [StaticConstructorOnStartup] classes (which apply the Harmony patches) and
 * starts a new game. Then it kills and removes three pawns and prints what became of each.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using DRABERIO.Deadless;
using Verse;

internal static class Program
{
    /// <summary>
    /// Built in code rather than read from Defs/, and Humanlike, which is what the pawn's RaceProps
    /// reads through def.race.
    /// </summary>
    private static readonly ThingDef Human = new ThingDef { defName = "Human", race = new RaceProperties { Humanlike = true } };
    /// <summary>
    /// Vital, with the BodyPartDef default of 10 hit points, so the wound of 12 in Harm reaches its
    /// max health and counts as lethal.
    /// </summary>
    private static readonly BodyPartRecord Heart = new BodyPartRecord { def = new BodyPartDef { defName = "Heart", vital = true } };

    private static void Main(string[] args)
    {
        string modFolder = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
        Assembly mod = Assembly.LoadFrom(Path.Combine(modFolder, "Assemblies", "DRABERIODeadless.dll"));
        // Requests for the mod's assembly by name get the copy already loaded from the file, so
        // Program's references to its types bind to that copy.
        AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => new AssemblyName(e.Name).Name == mod.GetName().Name ? mod : null;
        ModHost.LoadDefs(Path.Combine(modFolder, "Defs"));
        // Runs after LoadDefs, so the mod's startup classes find their defs already in the
        // DefDatabase.
        ModHost.RunStaticConstructors();
        Prefs.DevMode = true;
        // Creating the Game constructs every loaded GameComponent, among them the mod's registry,
        // whose constructor sets DRABERIODeadlessRegistry.Instance.
        Current.Game = new Game();
        Play();
    }

    /// <summary>
    /// Not inlined into Main, so the mod types Play uses are bound when Play is first compiled,
    /// after Main has loaded the mod and hooked AssemblyResolve.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Play()
    {
        Pawn kept = Spawn("Kept");
        DRABERIODeadlessApi.RegisterPawn(kept, "example", strengthOverride: DRABERIODeadlessInterceptStrength.Strong);
        Harm(kept);
        Report(kept);

        Pawn plain = Spawn("Plain");
        Harm(plain);
        Report(plain);

        Pawn released = Spawn("Released");
        DRABERIODeadlessApi.RegisterPawn(released, "example", strengthOverride: DRABERIODeadlessInterceptStrength.Strong);
        using (DRABERIODeadlessApi.BeginAllowedRemoval(released, "example"))
        {
            Harm(released);
        }

        Report(released);
    }

    private static Pawn Spawn(string name) => new Pawn { def = Human, LabelShortCap = name, Spawned = true };

    private static void Harm(Pawn pawn)
    {
        Console.WriteLine($"{pawn.LabelShortCap}: heart wounded, then killed, then destroyed (protected: {DRABERIODeadlessApi.IsProtected(pawn)})");
        // Severity 12 is at least the heart's max of 10, so AddHediff's CheckForStateChange may
        // already call Kill here, before the explicit Kill below.
        pawn.health.AddHediff(new Hediff_Injury { Part = Heart, Severity = 12f });
        Find.TickManager.DoTicks(120);
        pawn.Kill(null);
        Find.TickManager.DoTicks(120);
        pawn.Destroy();
        Find.TickManager.DoTicks(120);
    }

    private static void Report(Pawn pawn)
    {
        Console.WriteLine($"{pawn.LabelShortCap}: {(pawn.Dead ? "dead" : "alive")} ({pawn.health.State}), {(pawn.Destroyed ? "destroyed" : "not destroyed")}, {(pawn.Corpse != null ? "left a corpse" : "no corpse")}");
        Console.WriteLine();
    }
}
