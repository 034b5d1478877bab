/*
 * Keeps a process-wide list of interceptors sorted by Priority and runs them as a chain, each one
 * receiving the decision the previous one returned. A ForcePass result ends the chain early, and a
 * failing interceptor is logged and skipped without changing the decision.
 */
using System;
using System.Collections.Generic;
using Verse;

namespace DRABERIO.Deadless
{
    internal static class DRABERIODeadlessInterceptorRegistry
    {
        private static readonly List<IUKFSDeadlessInterceptor> Interceptors = new List<IUKFSDeadlessInterceptor>();

        public static bool Register(IUKFSDeadlessInterceptor interceptor)
        {
            if (interceptor == null || Interceptors.Contains(interceptor))
            {
                return false;
            }

            Interceptors.Add(interceptor);
            // Sorting again after every add keeps ascending Priority order, so lower values run
            // first. List.Sort is not stable, so interceptors with equal Priority have no fixed
            // order relative to each other.
            Interceptors.Sort((left, right) => left.Priority.CompareTo(right.Priority));
            return true;
        }

        public static bool Unregister(IUKFSDeadlessInterceptor interceptor)
        {
            return interceptor != null && Interceptors.Remove(interceptor);
        }

        public static DRABERIODeadlessDecision Apply(
            DRABERIODeadlessContext context,
            DRABERIODeadlessDecision current)
        {
            for (int i = 0; i < Interceptors.Count; i++)
            {
                IUKFSDeadlessInterceptor interceptor = Interceptors[i];
                if (interceptor == null)
                {
                    continue;
                }

                try
                {
                    current = interceptor.Evaluate(context, current);
                    if (current.Kind == DRABERIODeadlessDecisionKind.ForcePass)
                    {
                        return current;
                    }
                }
                catch (Exception ex)
                {
                    // current was not reassigned when Evaluate threw, so the next interceptor sees
                    // the decision from before the failure.
                    Log.Warning(
                        "[DRABERIO-deadless] interceptor failed: " + ex.Message);
                }
            }

            return current;
        }
    }
}
