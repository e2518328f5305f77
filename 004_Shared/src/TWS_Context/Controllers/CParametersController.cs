/*
 * Reads stored parameters by name, falling back from the owner's value to the global one to a
 * default, and writes global values. Each Value is kept as an invariant-culture string that a
 * TypeDescriptor converter turns into the asked type.
 */
using System;
using System.ComponentModel;
using System.Linq;
using TWS_Constants;
using TWS_Database;

namespace TWS_Context
{
    public static partial class CContext
    {
        public static partial class Controllers
        {
            public static CParametersController Parameters { get; } = new CParametersController();
        }
    }

    /// <summary>Reads stored parameters: the owner's own value (for the application when one is named), else the global one, else the default.</summary>
    public class CParametersController
    {
        public string GetValue(string key) => GetValue<string>(key, null);

        public T GetValue<T>(string key, T defaultValue = default(T), string ownerGuid = null, string application = null)
        {
            var stored = CContext.Database.Queryable<CParameter>().Where(p => p.Name == key).ToList();
            // The owner's row for the named application is tried first (any owner row when no
            // application is named), then the owner's row with no application, then the row with
            // no owner. With owner U, application A and rows (U, B) and (global), the global row
            // is picked.
            var parameter = stored.FirstOrDefault(p => ownerGuid != null && p.OwnerGuid == ownerGuid && (application == null || p.Application == application))
                ?? stored.FirstOrDefault(p => ownerGuid != null && p.OwnerGuid == ownerGuid && string.IsNullOrEmpty(p.Application))
                ?? stored.FirstOrDefault(p => string.IsNullOrEmpty(p.OwnerGuid));
            // A missing row or a null Value gives defaultValue.
            if (parameter?.Value == null) return defaultValue;
            // A value the converter cannot read, such as "abc" asked as int, also gives
            // defaultValue instead of an exception.
            try { return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(parameter.Value); }
            catch (Exception) { return defaultValue; }
        }

        /// <summary>
        /// The enum key is looked up by its member name, so renaming a member changes which stored
        /// row it reads.
        /// </summary>
        public T GetValue<T>(EParameter key, T defaultValue = default(T), string ownerGuid = null, string application = null)
            => GetValue(key.ToString(), defaultValue, ownerGuid, application);

        public T GetValue<T>(EParameterKeys key, T defaultValue = default(T), string ownerGuid = null, string application = null)
            => GetValue(key.ToString(), defaultValue, ownerGuid, application);

        /// <summary>Stores the global value of a parameter (set by the install and the services, not by a user).</summary>
        public CResult SetValueForInstall<T>(string key, T value)
        {
            // Reusing the global row of that name makes repeated calls update one row; a new
            // CParameter gets its Guid when Save runs.
            var parameter = CContext.Database.Queryable<CParameter>().FirstOrDefault(p => p.Name == key && string.IsNullOrEmpty(p.OwnerGuid))
                ?? new CParameter { Name = key };
            // Written with the invariant converter so that GetValue reads it back in the same
            // format.
            parameter.Value = TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value);
            return CContext.Database.Save(parameter);
        }
    }
}
