using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;
using TWS_Database;

namespace TWS_Context
{
    /// <summary>The product's database: one LiteDB file, a collection per entity type, the entity's Guid as its id.</summary>
    public class CDatabase : IDisposable
    {
        private readonly LiteDatabase m_db;

        public CDatabase(string fileName)
        {
            var mapper = new BsonMapper();
            mapper.ResolveMember = (type, member, memberMapper) =>
            {
                if (member.Name == "Guid") memberMapper.FieldName = "_id";
                else if (memberMapper.FieldName == "_id" && type.GetProperty("Guid") != null) memberMapper.FieldName = member.Name;
            };
            m_db = new LiteDatabase(new ConnectionString { Filename = fileName }, mapper);
        }

        private ILiteCollection<T> Collection<T>() => m_db.GetCollection<T>(typeof(T).Name);

        public bool IsEmpty => !m_db.GetCollectionNames().Any();

        /// <summary>LiteDB 5.0's mapper lets other threads read a type's map while it is being filled (Collection was modified,
        /// or members missing), and its pages were once found mixed ("Page type must be data page"): the database is used one
        /// thread at a time.</summary>
        public IQueryable<T> Queryable<T>()
        {
            lock (m_db) return Collection<T>().FindAll().ToList().AsQueryable();
        }

        public CResult Save<T>(T entity)
        {
            return Run(() =>
            {
                var guid = typeof(T).GetProperty("Guid");
                if (guid != null && string.IsNullOrEmpty(guid.GetValue(entity) as string))
                    guid.SetValue(entity, System.Guid.NewGuid().ToString());
                Collection<T>().Upsert(entity);
            });
        }

        public CResult Delete<T>(string guid) => Run(() => Collection<T>().Delete(new BsonValue(guid)));

        public CResult Delete<T>(T entity) => Delete<T>(typeof(T).GetProperty("Guid")?.GetValue(entity) as string);

        public CResult Delete<T>(IEnumerable<string> guids, int batchSize = 1000)
        {
            int affected = 0;
            var result = Run(() =>
            {
                var all = guids.ToList();
                for (int i = 0; i < all.Count; i += batchSize)
                {
                    var batch = all.Skip(i).Take(batchSize).Select(g => new BsonValue(g));
                    affected += Collection<T>().DeleteMany(Query.In("_id", batch));
                }
            });
            result.AffectedDocuments = affected;
            return result;
        }

        /// <summary>Inserts raw documents (the shipped configuration) into a collection, "Guid" becoming the id.</summary>
        public void Insert(string collection, BsonDocument document)
        {
            if (document.ContainsKey("Guid")) { document["_id"] = document["Guid"]; document.Remove("Guid"); }
            m_db.GetCollection(collection).Upsert(document);
        }

        private CResult Run(Action action)
        {
            var result = new CResult();
            try { lock (m_db) action(); }
            catch (Exception e) { result.ErrorMessage = e.Message; }
            return result;
        }

        public void Dispose() => m_db.Dispose();
    }
}
