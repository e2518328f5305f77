using System;
using System.Linq;
using ESearch;
using Newtonsoft.Json;

namespace TWS_Context
{
    /// <summary>Indexes the database's documents of one entity type in the search index (the ESearch service), one index per type.</summary>
    public class CIndexer<T>
    {
        private readonly string m_index = typeof(T).Name.ToLowerInvariant();

        public event EventHandler<IndexationEventArgs> IndexationProgress;
        public event EventHandler IndexationCompleted;

        public bool ExistsIndex() => CSearchIndex.Exists(m_index);

        public void CreateIndex() => CSearchIndex.Create(m_index);

        public void DeleteIndex() => CSearchIndex.Delete(m_index);

        /// <summary>Indexes every document of the type by its Guid, telling the progress at each new percent.</summary>
        public void IndexAll()
        {
            var items = CContext.Database.Queryable<T>().ToList();
            var guid = typeof(T).GetProperty("Guid");
            int percentage = -1;
            for (int i = 0; i < items.Count; i++)
            {
                CSearchIndex.Index(m_index, guid?.GetValue(items[i]) as string, JsonConvert.SerializeObject(items[i]));
                if ((i + 1) * 100 / items.Count != percentage)
                {
                    percentage = (i + 1) * 100 / items.Count;
                    IndexationProgress?.Invoke(this, new IndexationEventArgs { Percentage = percentage });
                }
            }
            IndexationCompleted?.Invoke(this, EventArgs.Empty);
        }
    }
}
