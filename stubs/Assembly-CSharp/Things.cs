/*
 * Stand-in of the game's things and pawns: a thing is spawned, despawned, destroyed or discarded;
 * a killed pawn is set dead by its health tracker and leaves a corpse holding it; destroying a
 * corpse ends its pawn. The pawn carries the parts that protection rules read: race, kind,
 * faction, genes, traits, apparel, equipment and world or caravan membership. Not the game.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    public enum DestroyMode
    {
        Vanish,
        KillFinalize
    }

    public struct DamageInfo
    {
    }

    public class Thing
    {
        private static int nextId;

        public readonly int thingIDNumber = ++nextId;
        public ThingDef def;

        public bool Spawned { get; set; }
        public bool Destroyed { get; private set; }
        public bool Discarded { get; private set; }

        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            Spawned = false;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (Destroyed)
            {
                return;
            }

            if (Spawned)
            {
                DeSpawn(mode);
            }

            Destroyed = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Discard(bool silentlyRemoveReferences = false)
        {
            Discarded = true;
        }
    }

    public class ThingWithComps : Thing
    {
    }

    public class Pawn : ThingWithComps
    {
        public PawnKindDef kindDef;
        public Pawn_HealthTracker health;
        public Pawn_GeneTracker genes = new Pawn_GeneTracker();
        public Pawn_StoryTracker story = new Pawn_StoryTracker();
        public Pawn_ApparelTracker apparel = new Pawn_ApparelTracker();
        public Pawn_EquipmentTracker equipment = new Pawn_EquipmentTracker();
        public Corpse Corpse;
        public Caravan caravan;
        public bool isWorldPawn;

        public Pawn()
        {
            health = new Pawn_HealthTracker(this);
        }

        public string LabelShortCap { get; set; } = "Pawn";
        public Faction Faction { get; set; }
        public RaceProperties RaceProps => def?.race;
        public bool Dead => health.Dead;
        public bool IsColonist => Faction != null && Faction == Faction.OfPlayer && RaceProps?.Humanlike == true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kill(DamageInfo? dinfo, Hediff exactCulprit = null)
        {
            if (Dead)
            {
                return;
            }

            health.SetDead();
            if (!Dead)
            {
                return;
            }

            bool wasSpawned = Spawned;
            if (Spawned)
            {
                DeSpawn(DestroyMode.KillFinalize);
            }

            Corpse = new Corpse { InnerPawn = this, Spawned = wasSpawned };
        }

        public override void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            base.Destroy(mode);
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            base.DeSpawn(mode);
        }
    }

    public class Corpse : ThingWithComps
    {
        public Pawn InnerPawn;

        public override void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            base.Destroy(mode);
            PostCorpseDestroy(InnerPawn);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PostCorpseDestroy(Pawn pawn, bool wasDessicated = false)
        {
            pawn.health.Notify_PawnCorpseDestroyed();
            pawn.Discard();
        }
    }

    public class Pawn_GeneTracker
    {
        public List<Gene> GenesListForReading { get; } = new List<Gene>();
    }

    public class Gene
    {
        public GeneDef def;
    }

    public class Pawn_EquipmentTracker
    {
        public List<ThingWithComps> AllEquipmentListForReading { get; } = new List<ThingWithComps>();
    }
}

namespace RimWorld
{
    public class Faction
    {
        /// <summary>
        /// A fixed static faction here; in the game OfPlayer is the current game's player faction,
        /// found through its faction manager.
        /// </summary>
        public static readonly Faction OfPlayer = new Faction { def = new FactionDef { defName = "PlayerColony" } };

        public FactionDef def;
    }

    public class Pawn_StoryTracker
    {
        public TraitSet traits = new TraitSet();
    }

    public class TraitSet
    {
        public List<Trait> allTraits = new List<Trait>();
    }

    public class Trait
    {
        public TraitDef def;
    }

    public class Apparel : Verse.ThingWithComps
    {
    }

    public class Pawn_ApparelTracker
    {
        public List<Apparel> WornApparel { get; } = new List<Apparel>();
    }
}

namespace RimWorld.Planet
{
    public class Caravan
    {
    }

    public static class CaravanUtility
    {
        public static Caravan GetCaravan(this Verse.Pawn pawn) => pawn.caravan;

        public static bool IsCaravanMember(this Verse.Pawn pawn) => pawn.caravan != null;
    }

    public static class WorldPawnsUtility
    {
        public static bool IsWorldPawn(this Verse.Pawn pawn) => pawn.isWorldPawn;
    }
}
