// Stand-in for the search index host (the ESearch service, TWS_ESearchWinService) that these machines lack:
// it keeps its indexes in memory, each a set of JSON documents by id.
using System.Collections.Concurrent;

namespace ESearch
{
    public static class CSearchIndex
    {
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> s_indexes =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, string>>();

        public static bool Exists(string index) => s_indexes.ContainsKey(index);

        public static void Create(string index) => s_indexes.TryAdd(index, new ConcurrentDictionary<string, string>());

        public static void Delete(string index) => s_indexes.TryRemove(index, out _);

        /// <summary>Adds or replaces a document in an index; the index must exist.</summary>
        public static void Index(string index, string id, string json) => s_indexes[index][id] = json;
    }
}
