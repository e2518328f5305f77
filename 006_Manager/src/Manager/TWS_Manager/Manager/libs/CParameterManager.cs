/*
 * Fills the shared CParameters singleton from a collection of name/value mini-parameters, and
 * saves one mini-parameter remotely and then locally. SetParameters matches each name to a
 * CParameters property by reflection and stores a generic wrapper holding the converted value. It
 * then gives a default wrapper to each wrapper-typed property that received nothing, and appends
 * queue entries to their lists. SaveMiniParameter awaits the web service first and only then
 * replaces the same-named entry in the first stored user record, so a local-save failure is logged
 * without changing the returned result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using TWS_Database;
using TWS_Logger;
using TWS_Models;
using TWS_Models.Extensions;
using TWS_Models.LocalDatabase;
using TWS_WebManager;

namespace TWS_Manager.Manager.libs
{
    public class CParameterManager
    {
        internal CParameterManager()
        {

        }

        public CParameters SetParameters(ICollection<CMiniParameter> miniParameters)
        {
            try
            {
                #region Read simple parameters
                // Names containing either of these skip the reflection loop and are appended to
                // list properties in the second region instead.
                var listNames = new string[] { "QueueForwardNumber", "QueueOptions" };
                var statsParameter = miniParameters.Where(u => u.Name.Contains("StatsParameters")).ToList();
                PropertyInfo[] properties = typeof(CParameters).GetProperties();
                var configuredNames = new List<string>(listNames);

                // Ordering by name keeps processing predictable; with duplicate names each one is
                // processed in turn, so the last one overwrites the property.
                foreach (var miniParameter in miniParameters.OrderBy(u => u.Name))
                    if (!listNames.Any(u => miniParameter.Name.Contains(u)))
                        if (properties.Any(u => u.Name == miniParameter.Name))
                        {
                            PropertyInfo propertyInfo = CParameters.Instance.GetType().GetProperty(miniParameter.Name);

                            // The property type is expected to be generic, and its first type
                            // argument is the value type, e.g. a wrapper over int yields int for
                            // the conversion below.
                            Type type = propertyInfo.PropertyType.GetGenericArguments()[0];
                            try
                            {
                                object parameterValue;
                                if (type.IsEnum)
                                {
                                    parameterValue = Enum.Parse(type, miniParameter.Value);
                                }
                                else
                                {
                                    // A null value falls back to GetDefaultValue for the type
                                    // before conversion, so a missing value is only reported as an
                                    // error if that default can't be converted.
                                    parameterValue = Convert.ChangeType(miniParameter.Value ?? type.GetDefaultValue(), type);
                                }

                                // The wrapper is built from the source mini-parameter plus the
                                // converted value, keeping the original name alongside the typed
                                // value.
                                object propertyInstance = Activator.CreateInstance(propertyInfo.PropertyType, miniParameter, parameterValue);
                                propertyInfo.SetValue(CParameters.Instance, propertyInstance);
                                // Recording the name stops the defaulting pass below from
                                // replacing this wrapper.
                                configuredNames.Add(miniParameter.Name);
                                CLogger.Info("Set Parameter " + miniParameter.Name + " = " + miniParameter.Value);
                            }
                            catch (Exception)
                            {
                                // On a failed parse or conversion the property still gets a
                                // wrapper, holding the value type's default, but the name isn't
                                // recorded, so the defaulting pass below may rebuild it.
                                propertyInfo.SetValue(CParameters.Instance, Activator.CreateInstance(propertyInfo.PropertyType, miniParameter, type.GetDefaultValue()));
                                CLogger.Warn(string.Format("Set Parameter {0} : Cast Error - set default value = {1}", miniParameter.Name, propertyInfo.PropertyType.GetDefaultValue()));
                            }
                        }
                        else
                            CLogger.Warn("Parameter not found : " + miniParameter.Name);

                try
                {
                    // Only wrapper-typed properties with no matching incoming parameter are
                    // reached here; each gets a wrapper named after the property, holding the
                    // value type's default.
                    foreach (var property in CParameters.Instance.GetType().GetProperties().Where(u=> u.PropertyType.Name.StartsWith("CMiniParameter") && !configuredNames.Contains(u.Name)).ToArray())
                    {
                        try
                        {
                            Type type = property.PropertyType.GetGenericArguments()[0];
                            object propertyInstance = Activator.CreateInstance(property.PropertyType, new CMiniParameter() { Name = property.Name }, type.GetDefaultValue());
                            property.SetValue(CParameters.Instance, propertyInstance);
                            CLogger.Warn("Parameter no correspondence : " + property.Name);
                        }
                        catch (Exception ex)
                        {
                            CLogger.Error(ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    CLogger.Error(ex);
                }
                #endregion

                #region Read Lists parameters
                // Entries are added, not replaced, so calling SetParameters again on the singleton
                // accumulates duplicate queue entries.
                foreach (var forward in miniParameters.Where(u => u.Name.StartsWith("QueueForwardNumber")))
                {
                    CParameters.Instance.QueueForwardNumbers.Add(new CMiniParameterExt<string>(forward, forward.Value));
                    CLogger.Info("Set Parameter " + forward.Name + " = " + forward.Value);
                }

                foreach (var option in miniParameters.Where(u => u.Name.StartsWith("QueueOptions")))
                {
                    CParameters.Instance.QueueOptions.Add(new CMiniParameterExt<string>(option, option.Value));
                    CLogger.Info("Set Parameter " + option.Name + " = " + option.Value);
                }
                #endregion
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }

            // The singleton is returned even after an exception, possibly only partly filled.
            return CParameters.Instance;
        }

        public async Task<CResult> SaveMiniParameter(string guidToken, CMiniParameter parameter)
        {
            try
            {
                // If this call throws, the local update is skipped and the outer catch returns a
                // CResult carrying the message.
                var result = await CWebServicesManager.Instance.User.TWS_SetMiniParameterAsync(guidToken, parameter);
                
                #region Update Local DB
                try
                {
                    var localDb = CTwsManager.DbLiteManager.GetFirst<CUserDb>();

                    if (localDb != null)
                    {
                        // Removing the first same-named entry before adding keeps the stored
                        // profile at one entry per name when it already held at most one.
                        var parametersToRemove = localDb.UserProfile.Parameters
                            .FirstOrDefault(u => u.Name == parameter.Name);

                        if (parametersToRemove != null)
                            localDb.UserProfile.Parameters.Remove(parametersToRemove);

                        localDb.UserProfile.Parameters.Add(parameter);

                        CTwsManager.DbLiteManager.Save(localDb);
                    }
                }
                catch (Exception ex)
                {
                    CLogger.Error(ex);
                }
                #endregion

                // The local copy has already been updated whatever this result reports.
                return result;
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
                return new CResult() { ErrorMessage = ex.Message };                
            }
        }
    }
}
