using System.Collections.Generic;

namespace DallaTec.Utils
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Splits the items into consecutive chunks of at most size items, in order.
        /// </summary>
        public static IEnumerable<List<T>> Partition<T>(this IEnumerable<T> items, int size)
        {
            var chunk = new List<T>(size);
            foreach (var item in items)
            {
                chunk.Add(item);
                if (chunk.Count == size)
                {
                    yield return chunk;
                    chunk = new List<T>(size);
                }
            }
            if (chunk.Count > 0)
                yield return chunk;
        }
    }
}
