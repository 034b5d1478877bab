/*
 * Counts open removal-allowed windows per pawn, keyed by thingIDNumber, so nested windows for one
 * pawn stack and the pawn stays allowed until the last one is disposed. For example, two Begin
 * calls give depth 2. Disposing one leaves 1 and IsActive stays true; disposing the other removes
 * the entry.
 */
using System;
using System.Collections.Generic;
using Verse;

namespace DRABERIO.Deadless
{
    internal static class DRABERIODeadlessBypassService
    {
        private static readonly Dictionary<int, int> DepthByPawn = new Dictionary<int, int>();

        public static IDisposable Begin(Pawn pawn, string callerKey)
        {
            if (pawn == null)
            {
                return WindowScope.Empty;
            }

            int key = pawn.thingIDNumber;
            DepthByPawn.TryGetValue(key, out int depth);
            DepthByPawn[key] = depth + 1;
            return new WindowScope(key);
        }

        public static bool IsActive(Pawn pawn)
        {
            return pawn != null
                && DepthByPawn.TryGetValue(pawn.thingIDNumber, out int depth)
                && depth > 0;
        }

        private static void End(int key)
        {
            if (!DepthByPawn.TryGetValue(key, out int depth))
            {
                return;
            }

            // Removing the entry when the last window closes keeps the dictionary free of zero
            // counts. An unknown key is ignored.
            if (depth <= 1)
            {
                DepthByPawn.Remove(key);
            }
            else
            {
                DepthByPawn[key] = depth - 1;
            }
        }

        private sealed class WindowScope : IDisposable
        {
            public static readonly IDisposable Empty = new EmptyScope();

            private readonly int key;
            private bool disposed;

            public WindowScope(int key)
            {
                this.key = key;
            }

            public void Dispose()
            {
                // The flag makes a second Dispose a no-op, so one scope can never lower the count
                // twice.
                if (disposed)
                {
                    return;
                }

                disposed = true;
                End(key);
            }
        }

        private sealed class EmptyScope : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
