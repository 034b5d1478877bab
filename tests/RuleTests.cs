/*
 * The rules the jobs rest on: strengths per entry point and their filters, despawn rules, profile
 * and strength resolution, source merging, registrations, the interceptor chain, removal windows,
 * recovery options and logging.
 */
using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;
using static DRABERIO.Deadless.DRABERIODeadlessInterceptStrength;

namespace DRABERIO.Deadless.Tests
{
    /// <summary>
    /// Pins down the rules under the protection jobs. Each test registers pawns or adds profiles,
    /// then checks which calls on the pawn are blocked and which get through. Entry points need
    /// different strengths, and profiles can switch entry points off or limit them to a list.
    /// Protection plans come from registrations, XML profiles and def extensions, and the stronger
    /// source wins. Plans are cached per pawn until InvalidatePawn is called or a new Game starts.
    /// Recovery, interceptors, removal windows and logging are each steered by profile fields or
    /// API calls checked here.
    /// </summary>
    public class RuleTests : HostTest
    {
        [Fact]
        public void EachEntryPointNeedsItsStrengthAndPassesTheProfileFilters()
        {
            // Standard lets Destroy through, while Strong blocks it but lets DeSpawn through, so
            // each entry point has its own minimum strength.
            Pawn standard = Registered(Standard);
            standard.Destroy();
            Assert.True(standard.Destroyed);

            Pawn strong = Registered(Strong);
            strong.DeSpawn();
            Assert.False(strong.Spawned);

            // A deny-list on the profile switches off PawnKill, SetDead and PawnDespawn, so even
            // Absolute no longer stops Kill.
            AddProfile(new DRABERIODeadlessProfileDef { defName = "Test_NoDeath", disabledEntryPoints = { DRABERIODeadlessEntryPoint.PawnKill, DRABERIODeadlessEntryPoint.SetDead, DRABERIODeadlessEntryPoint.PawnDespawn } });
            Pawn filtered = Registered(Absolute, "Test_NoDeath");
            filtered.Kill(null);
            Assert.True(filtered.Dead);

            // An allow-list naming only SetDead: after Kill the pawn still isn't dead, while
            // Destroy, which is not listed, goes through.
            AddProfile(new DRABERIODeadlessProfileDef { defName = "Test_OnlySetDead", enabledEntryPoints = { DRABERIODeadlessEntryPoint.SetDead } });
            Pawn allowListed = Registered(Absolute, "Test_OnlySetDead");
            allowListed.Kill(null);
            allowListed.Destroy();
            Assert.False(allowListed.Dead);
            Assert.True(allowListed.Destroyed);

            // Registered after dying, with the caller, profile and Aggressive strength passed by
            // position. With NotifyCorpseDestroyed and ThingDiscard disabled, destroying the
            // corpse still revives the pawn and leaves it not discarded.
            AddProfile(new DRABERIODeadlessProfileDef { defName = "Test_CorpseOnly", disabledEntryPoints = { DRABERIODeadlessEntryPoint.NotifyCorpseDestroyed, DRABERIODeadlessEntryPoint.ThingDiscard } });
            Pawn buried = NewPawn();
            buried.Kill(null);
            DRABERIODeadlessApi.RegisterPawn(buried, "test", "Test_CorpseOnly", Aggressive);
            buried.Corpse.Destroy();
            Assert.False(buried.Dead);
            Assert.False(buried.Discarded);
        }

        [Fact]
        public void DespawnIsBlockedByModeAndStrengthUnlessTheLeaveIsLegitimate()
        {
            // Aggressive blocks a plain DeSpawn but lets a KillFinalize despawn through. Absolute
            // blocks even that.
            Pawn aggressive = Registered(Aggressive);
            aggressive.DeSpawn();
            Assert.True(aggressive.Spawned);
            aggressive.DeSpawn(DestroyMode.KillFinalize);
            Assert.False(aggressive.Spawned);

            Pawn absolute = Registered(Absolute);
            absolute.DeSpawn(DestroyMode.KillFinalize);
            Assert.True(absolute.Spawned);

            // A world pawn, or a pawn with a caravan, counts as a legitimate leave and may despawn
            // despite Aggressive.
            Pawn worldPawn = Registered(Aggressive);
            worldPawn.isWorldPawn = true;
            worldPawn.DeSpawn();
            Assert.False(worldPawn.Spawned);

            Pawn traveller = Registered(Aggressive);
            traveller.caravan = new Caravan();
            traveller.DeSpawn();
            Assert.False(traveller.Spawned);

            // With allowLegitimateDespawn off, the world-pawn exemption no longer applies and the
            // despawn is blocked.
            AddProfile(new DRABERIODeadlessProfileDef { defName = "Test_Stay", allowLegitimateDespawn = false });
            Pawn kept = Registered(Aggressive, "Test_Stay");
            kept.isWorldPawn = true;
            kept.DeSpawn();
            Assert.True(kept.Spawned);
        }

        [Fact]
        public void ResolveProfileFallsBackAndResolveStrengthClamps()
        {
            // An exact defName wins over a caller key. Caller keys match after trimming and
            // ignoring case, so " Mod.Key " matches "MOD.KEY". With neither matching, Normal is
            // the fallback.
            DRABERIODeadlessProfileDef normal = DefDatabase<DRABERIODeadlessProfileDef>.GetNamedSilentFail("DRABERIODeadless_Normal");
            DRABERIODeadlessProfileDef named = AddProfile(new DRABERIODeadlessProfileDef { defName = "Test_Named", interceptStrength = Strong });
            DRABERIODeadlessProfileDef keyed = AddProfile(new DRABERIODeadlessProfileDef { defName = "Test_Keyed", callerKeys = { " Mod.Key " } });
            Assert.Same(named, DRABERIODeadlessConfigService.ResolveProfile("Test_Named", "mod.key"));
            Assert.Same(keyed, DRABERIODeadlessConfigService.ResolveProfile("Unknown", "MOD.KEY"));
            Assert.Same(normal, DRABERIODeadlessConfigService.ResolveProfile("Unknown", "other"));

            // With Normal disabled and reloaded, the null lookup lands on another enabled profile,
            // here Test_Named. The finally block re-enables Normal.
            normal.enabled = false;
            Reload();
            try
            {
                Assert.Same(named, DRABERIODeadlessConfigService.ResolveProfile(null, null));
            }
            finally
            {
                normal.enabled = true;
            }

            // A non-negative int is an override: 7 lies above the top tier and clamps to Absolute,
            // and 0 maps to Off. -1 means no override, so the profile's Strong is used, or
            // Standard when the profile is null.
            Assert.Equal(Absolute, DRABERIODeadlessConfigService.ResolveStrength(named, 7));
            Assert.Equal(Off, DRABERIODeadlessConfigService.ResolveStrength(named, 0));
            Assert.Equal(Strong, DRABERIODeadlessConfigService.ResolveStrength(named, -1));
            Assert.Equal(Standard, DRABERIODeadlessConfigService.ResolveStrength(null, -1));
        }

        [Fact]
        public void LaterSourceWinsOnlyWhenStrongerAndMissingConfigProtectsNothing()
        {
            // An Off registration gives no protection: TryGetStrength returns false and still
            // reports Off.
            Assert.False(DRABERIODeadlessApi.TryGetStrength(Registered(Off), out DRABERIODeadlessInterceptStrength strength));
            Assert.Equal(Off, strength);

            // The registration and Test_All both give Standard. At equal strength, the plan keeps
            // the registration as its source.
            DRABERIODeadlessProfileDef all = AddProfile(new DRABERIODeadlessProfileDef { defName = "Test_All", protectAllMatchingPawns = true });
            Pawn pawn = Registered(Standard);
            Assert.True(DRABERIODeadlessConfigService.TryResolveForPawn(pawn, out DRABERIODeadlessProtectionPlan plan));
            Assert.Equal("registration:test", plan.Source);

            all.interceptStrength = Strong;
            // The plan is cached, so it must be invalidated before the raised profile strength can
            // count. After that, the Strong profile replaces the registration as the source.
            DRABERIODeadlessConfigService.InvalidatePawn(pawn);
            Assert.True(DRABERIODeadlessConfigService.TryResolveForPawn(pawn, out plan));
            Assert.Equal("xml-profile:Test_All", plan.Source);

            // AllDefsListForReading is the live list, so clearing it removes every config def.
            // After a reload, even an Absolute registration protects nothing. The def is put back
            // in finally.
            List<DRABERIODeadlessConfigDef> configs = DefDatabase<DRABERIODeadlessConfigDef>.AllDefsListForReading;
            DRABERIODeadlessConfigDef config = configs[0];
            configs.Clear();
            Reload();
            try
            {
                Assert.False(DRABERIODeadlessApi.IsProtected(Registered(Absolute)));
            }
            finally
            {
                configs.Add(config);
            }
        }

        [Fact]
        public void DefExtensionsJoinUnlessDisabled()
        {
            // The race carries a default carrier extension, while the worn cloak's extension sets
            // overrideStrength with Aggressive. The apparel extension becomes the plan's source,
            // along with its strength.
            ThingDef race = new ThingDef { defName = "Test_Race", race = Human.race, modExtensions = new List<DefModExtension> { new DRABERIODeadlessCarrierExtension() } };
            Pawn pawn = new Pawn { def = race };
            pawn.apparel.WornApparel.Add(new Apparel { def = new ThingDef { defName = "Test_Cloak", modExtensions = new List<DefModExtension> { new DRABERIODeadlessCarrierExtension { overrideStrength = true, interceptStrength = Aggressive } } } });
            Assert.True(DRABERIODeadlessConfigService.TryResolveForPawn(pawn, out DRABERIODeadlessProtectionPlan plan));
            Assert.Equal("defExtension:apparel:Test_Cloak", plan.Source);
            Assert.Equal(Aggressive, plan.Strength);

            pawn.apparel.WornApparel.Clear();
            // Without the cloak, the race extension alone protects the pawn, and the source names
            // the race def.
            Assert.True(DRABERIODeadlessConfigService.TryResolveForPawn(pawn, out plan));
            Assert.Equal("defExtension:race:Test_Race", plan.Source);

            // With enableDefExtensions off, extensions no longer count and the pawn is
            // unprotected. The switch is restored in finally.
            Config.enableDefExtensions = false;
            try
            {
                Assert.False(DRABERIODeadlessApi.IsProtected(pawn));
            }
            finally
            {
                Config.enableDefExtensions = true;
            }
        }

        [Fact]
        public void ProfilesMatchByCarrierScopeAndExclusionAndAreCachedUntilInvalidated()
        {
            // Test_Tough matches the trait by the lower-cased name "test_tough" and excludes the
            // PlayerColony faction. Test_Pets has protectPlayerFaction on and targetHumanlike off.
            var tough = new TraitDef { defName = "Test_Tough" };
            AddProfile(new DRABERIODeadlessProfileDef { defName = "Test_Tough", carrierTraitDefNames = { "test_tough" }, excludeFactionDefNames = { "PlayerColony" } });
            AddProfile(new DRABERIODeadlessProfileDef { defName = "Test_Pets", protectPlayerFaction = true, targetHumanlike = false, interceptStrength = Aggressive });

            Pawn loner = NewPawn();
            Assert.False(DRABERIODeadlessApi.IsProtected(loner));
            // Adding the trait after a check changes nothing, because the earlier negative plan is
            // cached. Only InvalidatePawn lets the trait count, at the profile's default Standard.
            loner.story.traits.allTraits.Add(new Trait { def = tough });
            Assert.False(DRABERIODeadlessApi.IsProtected(loner));
            DRABERIODeadlessConfigService.InvalidatePawn(loner);
            Assert.True(DRABERIODeadlessApi.TryGetStrength(loner, out DRABERIODeadlessInterceptStrength strength));
            Assert.Equal(Standard, strength);

            Pawn reloaded = NewPawn();
            // The check after 1000 ticks caches a negative result. Replacing Current.Game with a
            // new Game discards that result, so the trait added afterwards is seen without
            // InvalidatePawn.
            Find.TickManager.DoTicks(1000);
            Assert.False(DRABERIODeadlessApi.IsProtected(reloaded));
            Current.Game = new Game();
            reloaded.story.traits.allTraits.Add(new Trait { def = tough });
            Assert.True(DRABERIODeadlessApi.IsProtected(reloaded));

            Pawn colonist = NewPawn();
            colonist.Faction = Faction.OfPlayer;
            colonist.story.traits.allTraits.Add(new Trait { def = tough });
            // The colonist has the trait but belongs to Faction.OfPlayer, which the PlayerColony
            // exclusion removes from Test_Tough.
            Assert.False(DRABERIODeadlessApi.IsProtected(colonist));

            // A player-owned animal matches Test_Pets and gets its Aggressive strength.
            Pawn pet = new Pawn { def = new ThingDef { defName = "Test_Dog", race = new RaceProperties { Animal = true } }, Faction = Faction.OfPlayer };
            Assert.True(DRABERIODeadlessApi.TryGetStrength(pet, out strength));
            Assert.Equal(Aggressive, strength);
        }

        [Fact]
        public void SameCallerReplacesAndNullCallerUnregistersAll()
        {
            // Registering again as "TEST" replaces the earlier "test" entry instead of adding one,
            // so Absolute drops to Strong. The separate "other" registration at default strength
            // does not lower that.
            Pawn pawn = Registered(Absolute);
            Assert.True(DRABERIODeadlessApi.RegisterPawn(pawn, "TEST", strengthOverride: Strong));
            Assert.True(DRABERIODeadlessApi.RegisterPawn(pawn, "other"));
            Assert.True(DRABERIODeadlessApi.TryGetStrength(pawn, out DRABERIODeadlessInterceptStrength strength));
            Assert.Equal(Strong, strength);

            // UnregisterPawn with no caller removes every registration, so a later removal by
            // "other" finds nothing and returns false.
            Assert.True(DRABERIODeadlessApi.UnregisterPawn(pawn));
            Assert.False(DRABERIODeadlessApi.IsProtected(pawn));
            Assert.False(DRABERIODeadlessApi.UnregisterPawn(pawn, "other"));
        }

        [Fact]
        public void InterceptorsRunByPriorityAndAFailingOneIsSkipped()
        {
            var calls = new List<string>();
            // Registered out of order as 5, 1, 3, they run by ascending priority. The one at 3
            // throws, is logged and is skipped. The last one sees current.Kind as Pass from the
            // first, then its Intercept stops the kill.
            var interceptors = new IUKFSDeadlessInterceptor[]
            {
                new Interceptor(5, (context, current) => { calls.Add("5 " + current.Kind); return DRABERIODeadlessDecision.Intercept("late"); }),
                new Interceptor(1, (context, current) => { calls.Add("1 " + context.EntryPoint); return DRABERIODeadlessDecision.Pass("early"); }),
                new Interceptor(3, (context, current) => throw new System.InvalidOperationException("boom")),
            };
            foreach (IUKFSDeadlessInterceptor interceptor in interceptors)
            {
                DRABERIODeadlessApi.RegisterInterceptor(interceptor);
            }

            try
            {
                Pawn pawn = Registered(Standard);
                pawn.Kill(null);
                Assert.False(pawn.Dead);
                Assert.Equal(new[] { "1 PawnKill", "5 Pass" }, calls);
                Assert.Contains("interceptor failed: boom", Output.ToString());
            }
            finally
            {
                foreach (IUKFSDeadlessInterceptor interceptor in interceptors)
                {
                    DRABERIODeadlessApi.UnregisterInterceptor(interceptor);
                }
            }
        }

        [Fact]
        public void NestedRemovalWindowsCloseWithTheLast()
        {
            Pawn pawn = Registered(Standard);
            // Windows on one pawn nest. Disposing inner twice closes it only once, so outer keeps
            // the bypass active. Once outer is disposed, Kill is intercepted again.
            System.IDisposable outer = DRABERIODeadlessApi.BeginAllowedRemoval(pawn);
            System.IDisposable inner = DRABERIODeadlessApi.BeginAllowedRemoval(pawn);
            inner.Dispose();
            inner.Dispose();
            Assert.True(DRABERIODeadlessBypassService.IsActive(pawn));
            outer.Dispose();
            pawn.Kill(null);
            Assert.False(pawn.Dead);
        }

        [Fact]
        public void SourceBypassTokenLetsMatchingCallsThrough()
        {
            // With the "DESTROY" bypass entry, Destroy gets through while Kill on this Strong pawn
            // stays blocked.
            AddProfile(new DRABERIODeadlessProfileDef { defName = "Test_Bypass", sourceBypassContains = { "", "DESTROY" } });
            Pawn pawn = Registered(Strong, "Test_Bypass");
            pawn.Kill(null);
            pawn.Destroy();
            Assert.False(pawn.Dead);
            Assert.True(pawn.Destroyed);
        }

        [Fact]
        public void RecoveryResurrectsAndHealsAsTheProfileSays()
        {
            // A missing Heart kills the unprotected pawn. Registering it and then calling
            // CheckForStateChange runs recovery, which resurrects and respawns the pawn and, with
            // restoreMissingParts, leaves no hediffs at all.
            AddProfile(new DRABERIODeadlessProfileDef { defName = "Test_Restore", restoreMissingParts = true });
            Pawn restored = NewPawn();
            restored.health.AddHediff(new Hediff_MissingPart { Part = Heart });
            Assert.True(restored.Dead);
            DRABERIODeadlessApi.RegisterPawn(restored, "test", "Test_Restore", Strong);
            restored.health.CheckForStateChange(null, null);
            Assert.False(restored.Dead);
            Assert.True(restored.Spawned);
            Assert.Empty(restored.health.hediffSet.hediffs);

            // With resurrectIfDead off, recovery leaves an already dead pawn dead.
            AddProfile(new DRABERIODeadlessProfileDef { defName = "Test_StayDead", resurrectIfDead = false });
            Pawn buried = NewPawn();
            buried.Kill(null);
            DRABERIODeadlessApi.RegisterPawn(buried, "test", "Test_StayDead", Strong);
            buried.health.CheckForStateChange(null, null);
            Assert.True(buried.Dead);

            // With recoveryHealAmount 0, the Heart wound of 12 ends at 8.9 while the leg keeps 4.
            // Test_Plague is removed, so only the two injuries remain.
            AddProfile(new DRABERIODeadlessProfileDef { defName = "Test_VitalOnly", recoveryHealAmount = 0f, removeHediffDefNamesOnRecover = { "Test_Plague" } });
            Pawn patient = Registered(Standard, "Test_VitalOnly");
            Hediff_Injury leg = Wound(patient, Leg, 4f);
            patient.health.AddHediff(new Hediff { def = new HediffDef { defName = "Test_Plague" } });
            Hediff_Injury heart = Wound(patient, Heart, 12f);
            Assert.Equal(8.9f, heart.Severity, 3);
            Assert.Equal(4f, leg.Severity);
            Assert.Equal(2, patient.health.hediffSet.hediffs.Count);

            // fullHealOnRecover heals the leg to 0 even though healVitalParts is off.
            AddProfile(new DRABERIODeadlessProfileDef { defName = "Test_Full", fullHealOnRecover = true, healVitalParts = false });
            Pawn healed = Registered(Standard, "Test_Full");
            leg = Wound(healed, Leg, 4f);
            Wound(healed, Heart, 12f);
            Assert.Equal(0f, leg.Severity);
        }

        [Fact]
        public void RecoverySetsADownedPawnBackToMobileUnlessTurnedOff()
        {
            // A severity 6 leg wound downs the pawn. After an intercepted Kill, recovery sets it
            // back to Mobile, unless correctHealthState is off, which leaves it Down.
            Pawn pawn = Registered(Standard);
            Wound(pawn, Leg, 6f);
            Assert.Equal(PawnHealthState.Down, pawn.health.State);
            pawn.Kill(null);
            Assert.Equal(PawnHealthState.Mobile, pawn.health.State);

            AddProfile(new DRABERIODeadlessProfileDef { defName = "Test_KeepState", correctHealthState = false });
            Pawn downed = Registered(Standard, "Test_KeepState");
            Wound(downed, Leg, 6f);
            downed.Kill(null);
            Assert.Equal(PawnHealthState.Down, downed.health.State);
        }

        [Fact]
        public void InterceptionsAreLoggedInDevModeOrForAVerboseProfile()
        {
            // By default, interceptions are not logged. A verbose profile logs them with the entry
            // point's name.
            Registered(Standard).Kill(null);
            Assert.DoesNotContain("intercepted", Output.ToString());

            AddProfile(new DRABERIODeadlessProfileDef { defName = "Test_Verbose", verboseLogging = true });
            Registered(Standard, "Test_Verbose").Kill(null);
            Assert.Contains("intercepted PawnKill", Output.ToString());

            // Output is cleared first so earlier lines don't count. In DevMode, Kill followed by a
            // direct SetDead must leave exactly one "intercepted" line.
            Prefs.DevMode = true;
            Output.GetStringBuilder().Clear();
            Pawn pawn = Registered(Standard);
            pawn.Kill(null);
            pawn.health.SetDead();
            Assert.Single(Output.ToString().Split('\n'), line => line.Contains("intercepted"));
        }

    }
}
