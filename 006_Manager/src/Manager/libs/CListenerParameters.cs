/*
 * Pushes user preference changes to the server and to the rest of the app. Init installs a single
 * static instance that listens to one CParameters object's PropertyChanged. Each change is
 * resolved by reflection to a CMiniParameter, saved to the server in the background and broadcast
 * on PREFERENCECHANGED keyed by its name. Reset unsubscribes the previous instance before a new
 * one starts.
 */
using System;
using System.ComponentModel;
using GalaSoft.MvvmLight.Ioc;
using Sharpnado.Tasks;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using TWS_Database;
using TWS_Logger;
using TWS_Models;
using TWS_Models.Interfaces;
using TWS_Models.Messenger;

namespace TWS_Manager.Manager.libs
{
    public class CListenerParameters
    {
        static CListenerParameters _instance;

        CUser _user;
        CParameters _parameters;

        private CListenerParameters()
        {

        }

        /// <summary>
        /// Reset runs first, so the old instance stops listening before the new one subscribes.
        /// </summary>
        public static void Init(CParameters parameters, CUser user)
        {
            Reset();
            _instance = new CListenerParameters { _user = user };

            _instance.initListenParameter(parameters);
        }

        public static void Reset()
        {
            if (_instance != null)
            {
                _instance.reset();
            }

            _instance = null;
        }

        void reset()
        {
            if (_parameters != null)
            {
                _parameters.PropertyChanged -= _parameters_PropertyChanged;
            }
        }

        void initListenParameter(CParameters parameters)
        {
            try
            {
                _parameters = parameters;
                _parameters.PropertyChanged += _parameters_PropertyChanged;
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        /// <summary>
        /// Ignored while the user has no Parameters. The changed name is looked up as a property of
        /// the sender, and that property's value must itself expose a MiniParameter property. Names
        /// that are not properties are tried as entries of the QueueForwardNumbers and QueueOptions
        /// collections.
        /// </summary>
        void _parameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_user?.Parameters != null)
            {
                var property = (sender as CParameters).GetType().GetProperty(e.PropertyName);
                if (property != null)
                {
                    var obj = property.GetValue(sender as CParameters);
                    var miniParameter = (CMiniParameter)obj.GetType().GetProperty("MiniParameter").GetValue(obj);

                    syncParameterToServer(miniParameter);

                    sendMessage(miniParameter);
                }
                else
                {
                    propertyChangedForSpecialParameter(e.PropertyName, nameof(CParameters.QueueForwardNumbers));
                    propertyChangedForSpecialParameter(e.PropertyName, nameof(CParameters.QueueOptions));
                }
            }
        }

        /// <summary>
        /// Handles change names that begin with a collection property's name. The collection is
        /// read from _parameters, and the item whose MiniParameter.Name equals the full changed
        /// name is saved and broadcast. For example, a change named "QueueOptions" plus a suffix is
        /// matched against the QueueOptions items.
        /// </summary>
        void propertyChangedForSpecialParameter(string propertyName, string propertyPrefix)
        {
            if (propertyName.StartsWith(propertyPrefix))
            {
                var property = _parameters.GetType().GetProperty(propertyPrefix);

                if (property != null)
                {
                    if (property.GetValue(_parameters) is ItemsChangeObservableCollection<CMiniParameterExt<String>> items)
                    {
                        var item = items.FirstOrDefault(u => u.MiniParameter.Name == propertyName);

                        var miniParameter = item.MiniParameter;

                        syncParameterToServer(miniParameter);
                        sendMessage(miniParameter);
                    }
                }
            }
        }

        void sendMessage(CMiniParameter miniParameter)
        {
            CMessengerManager.PREFERENCECHANGED.Send(miniParameter, miniParameter.Name);
        }

        /// <summary>
        /// Static with one slot, so saves from any instance run one at a time.
        /// </summary>
        private static SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

        void syncParameterToServer(CMiniParameter miniParameter)
        {
            // Starts the save without awaiting it, and the caller broadcasts at once. Listeners
            // may therefore hear of a change before the server has stored it.
            TaskMonitor.Create(() => syncParameterToServerAsync(miniParameter));
        }

        /// <summary>
        /// Does nothing when ParameterManager is not set. A failed result is logged as a warning
        /// and an exception as an error, and neither is retried. The semaphore is released in
        /// finally, so a failure does not block later saves.
        /// </summary>
        private async Task syncParameterToServerAsync(CMiniParameter miniParameter)
        {
            await _semaphoreSlim.WaitAsync();

            try
            {
                if (CTwsManager.ParameterManager != null)
                {
                    CResult result = await CTwsManager.ParameterManager.SaveMiniParameter(_user.Token.Guid, miniParameter);

                    if (!result.Ok)
                    {
                        CLogger.Warn("SetMiniParameter -> Name : " + miniParameter.Name + ", Value : " + miniParameter.Value + " -> result.ErrorMessage : " + result.ErrorMessage);
                    }
                    else
                    {
                        CLogger.Debug("SetMiniParameter -> Name : " + miniParameter.Name + ", Value : " + miniParameter.Value + " -> result.InfoMessage : " + result.InfoMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }
    }
}
