/*
 * One test for each job the mod offers, through its public surface on the patched stand-in.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Verse;
using Xunit;
using static DRABERIO.Deadless.DRABERIODeadlessInterceptStrength;

namespace DRABERIO.Deadless.Tests
{
    /// <summary>
    /// Exercises each protection job end to end through DRABERIODeadlessApi and the patched pawn
    /// calls Kill, Destroy, Discard, SetDead and corpse Destroy, then asserts on Dead, Destroyed,
    /// Discarded, health state, corpse and wound severity. Pawns and profiles come from helpers
    /// such as NewPawn, Registered, Wound and AddProfile. Tests that change shared switches such as
    /// Config.enabled, or that register interceptors, undo the change in finally blocks so later
    /// tests see the default state.
    /// </summary>
    public class JobTests : HostTest
    {
        [Fact]
        public void StartPatchesEveryEntryPointAndNewGameHoldsTheRegistry()
        {
            // Counts the patched methods whose patch owners include the framework's Harmony id.
            // Exactly 10 must carry it, so this number changes whenever an entry-point patch is
            // added or removed.
            Assert.Equal(10, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("draberio.deadless.framework")));
            Assert.NotNull(DRABERIODeadlessRegistry.Instance);
            // The static Instance and the component on Current.Game must be one object, so
            // registrations reached either way are the same.
            Assert.Same(DRABERIODeadlessRegistry.Instance, Current.Game.GetComponent<DRABERIODeadlessRegistry>());
        }

        [Fact]
        public void RegisteredPawnSurvivesUntilItsDurationOrUnregistering()
        {
            Pawn pawn = NewPawn();
            // The registration lasts 100 ticks. While it holds, Kill is swallowed and Dead stays
            // false.
            Assert.True(DRABERIODeadlessApi.RegisterPawn(pawn, "test", durationTicks: 100));
            Assert.True(DRABERIODeadlessApi.TryGetStrength(pawn, out DRABERIODeadlessInterceptStrength strength));
            Assert.Equal(Standard, strength);
            pawn.Kill(null);
            Assert.False(pawn.Dead);

            // After exactly 100 ticks the pawn is still protected, so the last tick of the
            // duration counts. One more tick ends the protection.
            Find.TickManager.DoTicks(100);
            Assert.True(DRABERIODeadlessApi.IsProtected(pawn));
            Find.TickManager.DoTicks(1);
            Assert.False(DRABERIODeadlessApi.IsProtected(pawn));

            // A registration without a duration is removed by a caller key that differs only in
            // case, so caller keys compare ignoring case. After that, Kill goes through.
            Assert.True(DRABERIODeadlessApi.RegisterPawn(pawn, "test"));
            Assert.True(DRABERIODeadlessApi.UnregisterPawn(pawn, "TEST"));
            pawn.Kill(null);
            Assert.True(pawn.Dead);

            // With no current game, RegisterPawn returns false instead of throwing.
            Current.Game = null;
            Assert.False(DRABERIODeadlessApi.RegisterPawn(NewPawn(), "test"));
        }

        [Fact]
        public void ProfileMatchingProtectsUnregisteredPawnsOnlyWhileConfigEnabled()
        {
            // protectAllMatchingPawns covers a pawn that was never registered, and TryGetStrength
            // reports the profile's Strong.
            AddProfile(new DRABERIODeadlessProfileDef { defName = "Test_All", protectAllMatchingPawns = true, interceptStrength = Strong });
            Pawn pawn = NewPawn();
            Assert.True(DRABERIODeadlessApi.TryGetStrength(pawn, out DRABERIODeadlessInterceptStrength strength));
            Assert.Equal(Strong, strength);

            // With the global switch off, even the matching profile protects nothing and Kill
            // succeeds. The finally block turns it back on.
            Config.enabled = false;
            try
            {
                Assert.False(DRABERIODeadlessApi.IsProtected(pawn));
                pawn.Kill(null);
                Assert.True(pawn.Dead);
            }
            finally
            {
                Config.enabled = true;
            }
        }

        [Fact]
        public void InterceptorCanLetTheDeathThrough()
        {
            // This interceptor ignores its inputs and always returns ForcePass, which beats the
            // Standard registration and lets the death happen.
            var interceptor = new Interceptor(0, (context, current) => DRABERIODeadlessDecision.ForcePass("test"));
            Pawn pawn = Registered(Standard);
            Assert.True(DRABERIODeadlessApi.RegisterInterceptor(interceptor));
            // Registering the same instance a second time returns false, so it cannot run twice.
            Assert.False(DRABERIODeadlessApi.RegisterInterceptor(interceptor));
            try
            {
                pawn.Kill(null);
                Assert.True(pawn.Dead);
            }
            finally
            {
                // Unregistering in finally keeps this pass-everything interceptor from reaching
                // later tests.
                Assert.True(DRABERIODeadlessApi.UnregisterInterceptor(interceptor));
            }
        }

        [Fact]
        public void AllowedRemovalLetsAProtectedPawnDieAndVanish()
        {
            Pawn pawn = Registered(Absolute);
            // Inside the removal window even an Absolute pawn can be killed and destroyed.
            // Disposing the handle at the end of the using block closes the window.
            using (DRABERIODeadlessApi.BeginAllowedRemoval(pawn, "test"))
            {
                pawn.Kill(null);
                pawn.Destroy();
            }

            Assert.True(pawn.Dead);
            Assert.True(pawn.Destroyed);
        }

        [Fact]
        public void LethalWoundAndKillAreStoppedAndThePawnHealed()
        {
            Pawn pawn = Registered(Standard);
            // A severity 12 wound on the Heart, followed by direct calls to Kill and SetDead. Once
            // both are intercepted, the wound is healed to 0, the pawn is Mobile and it has no
            // corpse.
            Hediff_Injury wound = Wound(pawn, Heart, 12f);
            pawn.Kill(null);
            pawn.health.SetDead();

            Assert.False(pawn.Dead);
            Assert.Equal(PawnHealthState.Mobile, pawn.health.State);
            Assert.Equal(0f, wound.Severity);
            Assert.Null(pawn.Corpse);
        }

        [Fact]
        public void StrongPawnIsNeitherDestroyedNorDiscarded()
        {
            Pawn pawn = Registered(Strong);
            // Strong blocks both Destroy and Discard. Standard, by contrast, lets Destroy through,
            // as RuleTests shows.
            pawn.Destroy();
            pawn.Discard();
            Assert.False(pawn.Destroyed);
            Assert.False(pawn.Discarded);
        }

        [Fact]
        public void DeadPawnIsResurrectedWhenItsCorpseIsDestroyed()
        {
            // The pawn dies unprotected first, so a corpse exists. Registering only afterwards
            // still counts: destroying that corpse brings the pawn back alive, not discarded, and
            // Mobile.
            Pawn pawn = NewPawn();
            pawn.Kill(null);
            Corpse corpse = pawn.Corpse;
            Assert.True(DRABERIODeadlessApi.RegisterPawn(pawn, "test", strengthOverride: Strong));

            corpse.Destroy();
            Assert.False(pawn.Dead);
            Assert.False(pawn.Discarded);
            Assert.Equal(PawnHealthState.Mobile, pawn.health.State);
        }

        [Fact]
        public void DefsLoadFromTheModFolderAndBadValuesAreReported()
        {
            // With the mod folder's defs loaded, the config is enabled, and a null profile name
            // with a null caller key resolves to DRABERIODeadless_Normal.
            Assert.True(DRABERIODeadlessConfigService.Enabled);
            Assert.Equal("DRABERIODeadless_Normal", DRABERIODeadlessConfigService.ResolveProfile(null, null).defName);

            // A unique temp folder holds one def with a negative recoveryHealAmount and a disabled
            // entry point. The folder is deleted right after loading, and the assertions below
            // read the def from the database, not from the file.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Bad.xml"),
                "<Defs><DRABERIO.Deadless.DRABERIODeadlessProfileDef><defName>Test_Bad</defName>"
                + "<recoveryHealAmount>-5</recoveryHealAmount><disabledEntryPoints><li>PawnKill</li></disabledEntryPoints>"
                + "</DRABERIO.Deadless.DRABERIODeadlessProfileDef></Defs>");
            ModHost.LoadDefs(folder);
            Directory.Delete(folder, true);

            DRABERIODeadlessProfileDef bad = DefDatabase<DRABERIODeadlessProfileDef>.GetNamedSilentFail("Test_Bad");
            // The bad value is reported but the def still loads, and its list field parses to
            // exactly one PawnKill entry.
            Assert.Equal(DRABERIODeadlessEntryPoint.PawnKill, Assert.Single(bad.disabledEntryPoints));
            // The error goes to the captured Output, prefixed with the def's name.
            Assert.Contains("Config error in Test_Bad: recoveryHealAmount must be >= 0.", Output.ToString());
            // ConfigErrors also works on a def that was never loaded: a negative carrierCacheTicks
            // gives exactly this one message.
            Assert.Equal(new[] { "carrierCacheTicks must be >= 0." }, new DRABERIODeadlessConfigDef { defName = "x", carrierCacheTicks = -1 }.ConfigErrors());
        }

    }
}
