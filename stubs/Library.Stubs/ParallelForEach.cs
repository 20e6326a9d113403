// Stands in for Dasync.Collections (AsyncEnumerator package): ParallelForEachAsync over an IEnumerable.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dasync.Collections
{
    public static class ParallelForEachExtensions
    {
        /// <summary>Runs the action for every item, at most maxDegreeOfParallelism at a time, and completes when all have.</summary>
        public static async Task ParallelForEachAsync<T>(this IEnumerable<T> collection, Func<T, Task> asyncItemAction, int maxDegreeOfParallelism)
        {
            using (var gate = new SemaphoreSlim(maxDegreeOfParallelism))
            {
                await Task.WhenAll(collection.Select(async item =>
                {
                    await gate.WaitAsync();
                    try { await asyncItemAction(item); }
                    finally { gate.Release(); }
                }).ToList());
            }
        }
    }
}
