using System.Collections.Generic;
using System.Linq;

namespace DordeTor
{
    public static class ListHelper
    {
        /// <summary>
        /// Splits a list into consecutive batches of at most chunkSize items, in order.
        /// </summary>
        public static List<List<T>> ChunkBy<T>(this List<T> source, int chunkSize) =>
            source.Chunk(chunkSize).Select(chunk => chunk.ToList()).ToList();
    }
}
