using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RhinoAIRender.Agent
{
    // Fans work out across up to maxConcurrency threads and returns the results in input order: the ith
    // output belongs to the ith input regardless of which finished first. The written slot IS the
    // pairing.
    internal static class OrderedParallel
    {
        internal static TOut[] Map<TIn, TOut>(IReadOnlyList<TIn> items, int maxConcurrency, Func<TIn, int, TOut> work)
        {
            // A null or empty input returns an empty array without starting any parallel work.
            if (items == null || items.Count == 0) return new TOut[0];
            var results = new TOut[items.Count];
            // A concurrency of zero or below is raised to 1, because Parallel.For rejects 0 and
            // treats -1 as unlimited.
            Parallel.For(0, items.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, maxConcurrency) },
                i => { results[i] = work(items[i], i); });
            return results;
        }
    }
}
