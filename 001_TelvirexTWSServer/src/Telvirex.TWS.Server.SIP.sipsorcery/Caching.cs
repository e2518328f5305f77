/*
 * An in-process cache built on MemoryCache.Default, where every entry has an absolute expiry set
 * when it is stored. Callers can get an item or have a factory create it, add an item only if none
 * is present, look an item up, or remove it. AutoDivertCall holds the session id, target and SIP
 * dialogue of a call.
 */
using System;
using System.Runtime.Caching;

namespace Telvirex.TWS.Server.SIP.sipsorcery
{
    /// <summary>
    /// Used as a temporary repo for information related to a call before, during and after it goes through.
    /// </summary>
    public class AutoDivertCall
    {
        /// <summary>
        /// Session identifier for the call; the constructor copies it as given.
        /// </summary>
        public string sessionId;
        public string to;
        /// <summary>
        /// The SIPSorcery dialogue object for the call, kept by reference.
        /// </summary>
        public SIPSorcery.SIP.SIPDialogue dialogue;

        public AutoDivertCall(string _sessionId, string _szTo, SIPSorcery.SIP.SIPDialogue _dialogue)
        {
            sessionId = _sessionId;
            to = _szTo;
            dialogue = _dialogue;
        }
    }

    public static class Caching
    {
        /// <summary>
        /// Returns the cached value if there is one. Otherwise it calls the factory with the key
        /// and stores any non-null result until now plus cacheTimeInSecondes. For example, 60 means
        /// the entry expires 60 s after the miss, however often it is read. A null result is not
        /// stored, so the next call runs the factory again.
        /// </summary>
        public static T GetObjectFromCache<T>(string cacheItemName, int cacheTimeInSecondes, Func<string, T> objectSettingFunction)
        {
            ObjectCache cache = MemoryCache.Default;
            // A null name is looked up as an empty string. If the stored object is not a T, the
            // cast throws InvalidCastException.
            T fileContents = (T)cache[cacheItemName ?? ""];
            if (fileContents == null)
            {
                var policy = new CacheItemPolicy();
                policy.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(cacheTimeInSecondes);
                if (objectSettingFunction != null)
                {
                    fileContents = objectSettingFunction.Invoke(cacheItemName);
                }
                if (fileContents != null)
                    cache.Set(cacheItemName, fileContents, policy);
            }
            return fileContents;
        }

        public static object IsObjectFromCache(string cacheItemName)
        {
            object res = MemoryCache.Default[cacheItemName ?? ""];
            return res;
        }
        /// <summary>
        /// Stores obj only when nothing is cached under the name yet. Otherwise it returns the
        /// existing value and leaves that value's expiry as it was, so the first stored object
        /// wins.
        /// </summary>
        public static T AddObjectInCache<T>(string cacheItemName, int cacheTimeInSecondes, T obj)
        {
            ObjectCache cache = MemoryCache.Default;
            T fileContents = (T)cache[cacheItemName ?? ""];
            if (fileContents == null)
            {
                var policy = new CacheItemPolicy();
                policy.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(cacheTimeInSecondes);

                fileContents = obj;
                cache.Set(cacheItemName, fileContents, policy);
            }
            return fileContents;
        }
        /// <summary>
        /// Removes the entry only if a value is currently cached under the name.
        /// </summary>
        public static void RemoveObjectInCache(string cacheItemName)
        {
            ObjectCache cache = MemoryCache.Default;
            if (cache[cacheItemName ?? ""] != null)
            {
                cache.Remove(cacheItemName);
            }
        }
    }
}
