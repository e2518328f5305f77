/*
 * Caches parameter values for roughly one to two minutes, keyed by name, behind one shared
 * instance. Get fills missing keys from the controllers and starts the timer. Each 60-second tick
 * drops entries older than a minute, and a tick that finds the cache empty stops the timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using TWS_Context;
using TWS_Logger;

namespace RalvaNex
{
    public class CRuleParametersCache : Dictionary<string, CRuleParametersCache.ParameterValue>
    {
        private static System.Timers.Timer CacheTimer;
        private static CRuleParametersCache instance;

        public static CRuleParametersCache Instance
        {
            get
            {
                if (instance == null)
                    instance = new CRuleParametersCache();

                return instance;
            }
        }

        public CRuleParametersCache()
        {
            CacheTimer = new System.Timers.Timer(60000);
            CacheTimer.Elapsed += new ElapsedEventHandler(CleanCache);
        }

        public T Get<T>(string key, T defaultvalue)
        {
            lock (this)
            {
                if (!this.ContainsKey(key))
                {
                    // The first call for a key fixes its value, so later calls with another
                    // default get the cached value until it is evicted.
                    this.Add(key, new ParameterValue() { AddTime = DateTime.Now, ParamValue = CContext.Controllers.Parameters.GetValue<T>(key, defaultvalue, null, null) });

                    if (!CacheTimer.Enabled)
                        CacheTimer.Enabled = true;
                }

                // Reading a key as a type other than that of its cached value fails on this cast.
                return (T)this[key].ParamValue;
            }
        }

        public class ParameterValue
        {
            public object ParamValue;
            public DateTime AddTime;
        }

        private void CleanCache(object source, ElapsedEventArgs e)
        {
            if (this.Count > 0)
            {
                lock (this)
                {
                    DateTime now = DateTime.Now;
                    // Keys are copied to a list first because removing entries while enumerating
                    // the dictionary would throw.
                    this.Where(entry => (now - entry.Value.AddTime).TotalMinutes > 1).Select(entry => entry.Key).ToList().ForEach(RemoveCacheEntry);
                }
            }
            else
            {
                CacheTimer.Enabled = false;
            }
        }

        private void RemoveCacheEntry(string key)
        {
            this.Remove(key);
        }
    }
}
