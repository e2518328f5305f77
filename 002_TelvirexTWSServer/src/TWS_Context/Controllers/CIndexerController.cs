/*
 * Creates one search indexer per entity type on first request and returns that same one
 * afterwards, shared through CContext.Controllers.
 */
using System;
using System.Collections.Generic;

namespace TWS_Context
{
    public static partial class CContext
    {
        public static partial class Controllers
        {
            public static CIndexerController IndexerController { get; } = new CIndexerController();
        }
    }

    /// <summary>The search indexers, one per entity type.</summary>
    public class CIndexerController
    {
        private readonly Dictionary<Type, object> m_indexers = new Dictionary<Type, object>();

        public CIndexer<T> GetIndexerOf<T>()
        {
            // The lock makes concurrent first requests for one type get a single indexer.
            lock (m_indexers)
            {
                if (!m_indexers.TryGetValue(typeof(T), out object indexer))
                    m_indexers[typeof(T)] = indexer = new CIndexer<T>();
                // The cast holds because each entry is created under its own typeof(T).
                return (CIndexer<T>)indexer;
            }
        }
    }
}
