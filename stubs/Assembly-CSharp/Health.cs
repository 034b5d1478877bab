/*
 * Stand-in of the game's health system: hediffs on body parts, a tracker whose state turns Down
 * when a part is half destroyed and Dead when a vital part is lost or its injuries reach its max
 * health, and resurrection of a dead pawn. Not the game.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Verse;

namespace Verse
{
    public enum PawnHealthState
    {
        Mobile,
        Down,
        Dead
    }

    public class Pawn_HealthTracker
    {
        private readonly Pawn pawn;
        private PawnHealthState healthState = PawnHealthState.Mobile;

        public HediffSet hediffSet = new HediffSet();

        public Pawn_HealthTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public PawnHealthState State => healthState;
        public bool Dead => healthState == PawnHealthState.Dead;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ShouldBeDead()
        {
            foreach (BodyPartRecord part in hediffSet.InjuredParts())
            {
                // Only a vital part that is missing or injured to its max health kills here; the
                // game's check also covers lethal hediffs and lost required capacities.
                if (part.def.vital && (hediffSet.IsMissing(part) || hediffSet.InjurySeverity(part) >= part.def.GetMaxHealth(pawn)))
                {
                    return true;
                }
            }

            return false;
        }

        public bool ShouldBeDowned()
        {
            foreach (BodyPartRecord part in hediffSet.InjuredParts())
            {
                if (hediffSet.IsMissing(part) || hediffSet.InjurySeverity(part) >= part.def.GetMaxHealth(pawn) / 2f)
                {
                    return true;
                }
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDead()
        {
            healthState = PawnHealthState.Dead;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckForStateChange(DamageInfo? dinfo, Hediff hediff)
        {
            if (Dead)
            {
                return;
            }

            if (ShouldBeDead())
            {
                pawn.Kill(dinfo, hediff);
                return;
            }

            healthState = ShouldBeDowned() ? PawnHealthState.Down : PawnHealthState.Mobile;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Notify_PawnCorpseDestroyed()
        {
            pawn.Corpse = null;
        }

        public void AddHediff(Hediff hediff)
        {
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
            CheckForStateChange(null, hediff);
        }

        public void RemoveHediff(Hediff hediff)
        {
            hediffSet.hediffs.Remove(hediff);
        }

        internal void Resurrect()
        {
            healthState = PawnHealthState.Mobile;
        }
    }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();

        /// <summary>
        /// Empty here; the game's version clears the set's cached values so they are computed
        /// again.
        /// </summary>
        public void DirtyCache()
        {
        }

        internal IEnumerable<BodyPartRecord> InjuredParts()
        {
            var parts = new HashSet<BodyPartRecord>();
            foreach (Hediff hediff in hediffs)
            {
                if (hediff.Part != null && parts.Add(hediff.Part))
                {
                    yield return hediff.Part;
                }
            }
        }

        internal bool IsMissing(BodyPartRecord part) => hediffs.Exists(h => h is Hediff_MissingPart && h.Part == part);

        internal float InjurySeverity(BodyPartRecord part)
        {
            float sum = 0f;
            foreach (Hediff hediff in hediffs)
            {
                if (hediff is Hediff_Injury && hediff.Part == part)
                {
                    sum += hediff.Severity;
                }
            }

            return sum;
        }
    }

    public class Hediff
    {
        public HediffDef def;
        public Pawn pawn;

        public BodyPartRecord Part { get; set; }
        public float Severity { get; set; }
    }

    public class Hediff_Injury : Hediff
    {
        public void Heal(float amount)
        {
            Severity = Math.Max(0f, Severity - amount);
        }
    }

    public class Hediff_MissingPart : Hediff
    {
    }

    public class BodyPartRecord
    {
        public BodyPartDef def;
    }
}

namespace RimWorld
{
    public class ResurrectionParams
    {
        public bool restoreMissingParts;
        public bool removeDiedThoughts;
        public bool dontSpawn;
    }

    public static class ResurrectionUtility
    {
        public static bool TryResurrect(Pawn pawn, ResurrectionParams parms)
        {
            if (!pawn.Dead)
            {
                return false;
            }

            pawn.health.Resurrect();
            if (parms.restoreMissingParts)
            {
                pawn.health.hediffSet.hediffs.RemoveAll(h => h is Hediff_MissingPart);
            }

            if (pawn.Corpse != null && pawn.Corpse.Spawned && !parms.dontSpawn)
            {
                // Only marks the pawn spawned; the game spawns it on the map where the corpse lay.
                pawn.Spawned = true;
            }

            pawn.Corpse = null;
            return true;
        }
    }
}
