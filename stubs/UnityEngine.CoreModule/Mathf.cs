/*
 * Stand-in of the engine's Mathf: the two float helpers that the mod calls. Not the engine.
 */
namespace UnityEngine
{
    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;

        public static float Min(float a, float b) => a < b ? a : b;
    }
}
