/*
 * Stand-in of the game's def types: plain data records filled from XML, each with its mod
 * extensions, and the per-type database that holds the loaded ones. Not the game.
 */
using System.Collections.Generic;

namespace Verse
{
    public class Def
    {
        public string defName;
        public List<DefModExtension> modExtensions;

        public virtual IEnumerable<string> ConfigErrors()
        {
            if (string.IsNullOrEmpty(defName))
            {
                yield return "missing defName";
            }
        }

        public T GetModExtension<T>() where T : DefModExtension
        {
            if (modExtensions == null)
            {
                return null;
            }

            for (int i = 0; i < modExtensions.Count; i++)
            {
                if (modExtensions[i] is T extension)
                {
                    return extension;
                }
            }

            return null;
        }
    }

    public class DefModExtension
    {
    }

    public static class DefDatabase<T> where T : Def
    {
        public static List<T> AllDefsListForReading { get; } = new List<T>();

        public static void Add(T def) => AllDefsListForReading.Add(def);

        public static T GetNamedSilentFail(string defName) => AllDefsListForReading.Find(def => def.defName == defName);
    }

    public class ThingDef : Def
    {
        public RaceProperties race;
    }

    public class RaceProperties
    {
        public bool Humanlike { get; set; }
        public bool Animal { get; set; }
        public bool IsMechanoid { get; set; }
    }

    public class PawnKindDef : Def
    {
    }

    public class HediffDef : Def
    {
    }

    public class GeneDef : Def
    {
    }

    public class BodyPartDef : Def
    {
        public float hitPoints = 10f;
        public bool vital;

        /// <summary>
        /// The pawn is ignored, so max health is hitPoints alone; the game scales a part's hit
        /// points by the pawn's health scale.
        /// </summary>
        public float GetMaxHealth(Pawn pawn) => hitPoints;
    }
}

namespace RimWorld
{
    public class FactionDef : Verse.Def
    {
    }

    public class TraitDef : Verse.Def
    {
    }
}
