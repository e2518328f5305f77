/*
 * Saves, loads, lists and deletes files in the local LiteDB store through
 * CTwsManager.DbLiteManager, returning their content fully in memory. It can also write a stream
 * to a disk folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LiteDB;
using LiteFileInfo = LiteDB.LiteFileInfo<string>; // LiteDB 5: file ids typed
using TWS_Database;

namespace TWS_Manager.Manager.libs
{
    public class CFilesManager
    {
        public void Save(string id, string fileName, Stream stream)
        {
            CTwsManager.DbLiteManager.SaveFile(id, fileName, stream);
        }

        /// <summary>
        /// Returns null when no file has this id.
        /// </summary>
        public CFile Load(string id)
        {
            LiteFileInfo fileInfo = CTwsManager.DbLiteManager.GetFile(id);
            return fileInfo != null ? getFile(fileInfo) : null;
        }

        /// <summary>
        /// Copies the whole stored file into a new MemoryStream and rewinds it to 0 before the
        /// database stream is disposed. The caller receives and owns that memory stream.
        /// </summary>
        static CFile getFile(LiteFileInfo fileInfo)
        {
            using (var fileStream = fileInfo.OpenRead())
            {
                MemoryStream stream = new MemoryStream();
                fileStream.CopyTo(stream);
                stream.Seek(0, SeekOrigin.Begin);
                return new CFile()
                {
                    Guid = fileInfo.Id,
                    Name = fileInfo.Filename,
                    Size = fileInfo.Length,
                    Stream = stream
                };
            }
        }

        /// <summary>
        /// Lazy: each file is read into memory only when the enumeration reaches it.
        /// </summary>
        public IEnumerable<CFile> LoadAll(string idStartWith)
        {
            foreach (LiteFileInfo fileInfo in CTwsManager.DbLiteManager.GetFiles(idStartWith))
                yield return getFile(fileInfo);
        }

        /// <summary>
        /// Creates the folder if it is missing. FileMode.Create overwrites an existing file of that
        /// name, and copying starts from the input stream's current position.
        /// </summary>
        public static void SaveStreamAsFile(string filePath, Stream inputStream, string fileName)
        {
            DirectoryInfo info = new DirectoryInfo(filePath);

            if (!info.Exists)
            {
                info.Create();
            }

            using (var outputFileStream = new FileStream(Path.Combine(filePath, fileName), FileMode.Create))
            {
                inputStream.CopyTo(outputFileStream);
            }
        }

        public bool Remove(string id)
        {
            return CTwsManager.DbLiteManager.DeleteFile(id);
        }

        public bool Exists(string id)
        {
            return CTwsManager.DbLiteManager.ExistsFile(id);
        }
    }
}
