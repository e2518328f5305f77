/*
 * Wraps one LiteDatabase opened from a file name. The file-storage calls upload, look up, list by
 * id prefix, check and delete files by string id. The generic calls read the first document of a
 * type's collection or upsert one into it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LiteDB;

namespace TWS_Manager
{
    /// <summary>The client's local LiteDB file: documents (the user's profile) and the file storage, files by id.</summary>
    public class CDbLiteManager
    {
        private readonly LiteDatabase m_db;

        public CDbLiteManager(string fileName)
        {
            m_db = new LiteDatabase(fileName);
        }

        public void SaveFile(string id, string fileName, Stream stream) => m_db.FileStorage.Upload(id, fileName, stream);

        public LiteFileInfo<string> GetFile(string id) => m_db.FileStorage.FindById(id);

        /// <summary>
        /// This is a prefix match on the file id, so files whose ids share a leading part are
        /// listed together; an empty prefix matches every file.
        /// </summary>
        public IEnumerable<LiteFileInfo<string>> GetFiles(string idStartWith) => m_db.FileStorage.Find(f => f.Id.StartsWith(idStartWith));

        public bool DeleteFile(string id) => m_db.FileStorage.Delete(id);

        public bool ExistsFile(string id) => m_db.FileStorage.Exists(id);

        /// <summary>
        /// Returns default(T) (null for a class) when the collection is empty; with several
        /// documents, the first one FindAll yields is taken.
        /// </summary>
        public T GetFirst<T>() => m_db.GetCollection<T>().FindAll().FirstOrDefault();

        /// <summary>
        /// Upsert inserts the document, or replaces the stored one that has the same id.
        /// </summary>
        public void Save<T>(T document) => m_db.GetCollection<T>().Upsert(document);
    }
}
