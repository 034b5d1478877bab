/*
 * Holds the data-defined global settings for the protection system. The config service reads only
 * the first loaded instance.
 */
using System.Collections.Generic;
using Verse;

namespace DRABERIO.Deadless
{
    public sealed class DRABERIODeadlessConfigDef : Def
    {
        public bool verboseLogging;

        public override IEnumerable<string> ConfigErrors()
        {
            foreach (string error in base.ConfigErrors())
            {
                yield return error;
            }

            // Reported as a load error. The service also treats negative values as 0, which
            // disables caching.
            if (carrierCacheTicks < 0)
            {
                yield return "carrierCacheTicks must be >= 0.";
            }
        }

        public bool enabled = true;
        public string defaultApiProfile = "DRABERIODeadless_Normal";
        public DRABERIODeadlessInterceptStrength fallbackStrength =
            DRABERIODeadlessInterceptStrength.Standard;
        public int carrierCacheTicks = 120;
        public bool enableDefExtensions = true;
    }
}
