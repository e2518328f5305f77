/*
 * Holds plain records for the HTTP side of phone handling, plus a WCF service behavior that
 * reports each newly created service instance context. CHTTPDialog describes a phone by device,
 * address, model and firmware, and derives a version number from the firmware string.
 * CHTTPConnection is a mutable record of one connection and its state. MyInitializer attaches
 * itself to the service's own endpoints when the host applies behaviors. From then on it raises
 * InstanceContextCreated for each new instance context.
 */
using System;
using System.Threading;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Web.Services;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

using TWS_Context;
using TWS_Logger;
using TWS_Interfaces;
using TWS_Constants;

using Unigone.Asn1RT;
using Unigone.Asn1RT.Type;


using Telvirex.TWS.Server.CTI;

namespace Telvirex.TWS.Server.CTI
{
    public class CHTTPDialog
    {
        #region "Members"
        public string device;
        public string ip;
        public string model;
        public string firmware;

        /// <summary>
        /// The result is the second dot-separated firmware component alone. Example: "3.7.12" gives
        /// 7. Empty or whitespace firmware gives 0. Firmware without a '.' or with a non-numeric
        /// second part throws.
        /// </summary>
        public Int32 version
        {
            get
            {
                if (!String.IsNullOrWhiteSpace(firmware))
                {
                    String[] splittedVersion = firmware.Split('.');
                    Int32 version = 0;
                    // The loop runs once, with i = 1.
                    for (int i = 1; i < 2; i++)
                    {
                        version += Convert.ToInt32(splittedVersion[i]);
                    }

                    return version;
                }

                return 0;
            }
        }
        #endregion
    }

    /// <summary>
    /// A record with no behavior of its own. Whatever code fills it decides what key, state and the
    /// timestamps mean.
    /// </summary>
    public class CHTTPConnection
    {
        public string key;
        public String callid;
        public String device;
        public String remote;
        public EHttpState state;
        public Int64 updated;
        public Int64 created;
    }

    #region ps WCF

    /// <summary>
    /// Carries the InstanceContext that WCF has just created to the InstanceContextCreated
    /// handlers.
    /// </summary>
    public class InstanceContextCreatedEventArgs : EventArgs
    {
        private InstanceContext _instanceContext;

        public InstanceContext InstanceContext
        {
            get
            {
                return _instanceContext;
            }
            set
            {
                _instanceContext = value;
            }
        }
    }

    /// <summary>
    /// Serves as a service behavior, to install itself, and as an instance context initializer, to
    /// raise the event.
    /// </summary>
    public class MyInitializer : IServiceBehavior, IInstanceContextInitializer
    {
        private EventHandler<InstanceContextCreatedEventArgs> InstanceContextCreated0;

        public event EventHandler<InstanceContextCreatedEventArgs> InstanceContextCreated
        {
            add
            {
                // Lock-free subscription: it builds the combined delegate from a snapshot and
                // publishes it with CompareExchange. If another thread changed the field in
                // between, it retries.
                var d = InstanceContextCreated0;
                EventHandler<InstanceContextCreatedEventArgs> p;
                do
                {
                    p = d;
                    EventHandler<InstanceContextCreatedEventArgs> q = (EventHandler<InstanceContextCreatedEventArgs>)Delegate.Combine(p, value);
                    d = System.Threading.Interlocked.CompareExchange(ref InstanceContextCreated0, q, p);
                }
                while ((object)d != (object)p);
            }
            remove
            {
                // Removal uses the same compare-and-retry loop, so concurrent add and remove calls
                // cannot lose each other's changes.
                var d = InstanceContextCreated0;
                EventHandler<InstanceContextCreatedEventArgs> p;
                do
                {
                    p = d;
                    EventHandler<InstanceContextCreatedEventArgs> q = (EventHandler<InstanceContextCreatedEventArgs>)Delegate.Remove(p, value);
                    d = System.Threading.Interlocked.CompareExchange(ref InstanceContextCreated0, q, p);
                }
                while ((object)d != (object)p);
            }
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {

        }

        /// <summary>
        /// Registers this object on the dispatch runtime of each non-system endpoint, so Initialize
        /// runs whenever one of them creates an instance context.
        /// </summary>
        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                foreach (var endpointDispatcher in channelDispatcher.Endpoints)
                {
                    // On ne met pas l'extension sur l'endpoint system (Pour n'étendre que les endpoints qui NOUS appartiennent)
                    if (!endpointDispatcher.IsSystemEndpoint)
                    {
                        endpointDispatcher.DispatchRuntime.InstanceContextInitializers.Add(this);
                    }
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {

        }

        /// <summary>
        /// Called by WCF with the message that caused the context to be created. Handlers receive
        /// only the context.
        /// </summary>
        public void Initialize(InstanceContext instanceContext, Message message)
        {
            if (this.InstanceContextCreated0 != null)
            {
                this.InstanceContextCreated0(this, new InstanceContextCreatedEventArgs { InstanceContext = instanceContext });
            }
        }
    }
    #endregion
}
