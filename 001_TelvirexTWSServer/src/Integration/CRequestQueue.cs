/*
 * Holds one pending device request: an id, the target device, an optional action, whether a
 * response is awaited, an event to signal and a slot for the response. Every constructor creates
 * its own AutoResetEvent when none is passed, so evt is not null when construction ends.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;
using Telvirex.TWS.GenericClass;
using TWS_Context;
using TWS_Constants;


namespace Telvirex.TWS.Server
{
    public class CRequestQueue
    {
        public Int64 id;
        public AutoResetEvent evt; // made with the request, so that an answer that comes before the wait sets it
        public CGenericDevice device;
        public EDeviceAction action;
        public Boolean waitResponse;
        /// <summary>
        /// No constructor sets this, so it starts as null.
        /// </summary>
        public object response;

        public CRequestQueue(Int64 _id, CGenericDevice _device, AutoResetEvent _evt)
        {
            this.id = _id;
            this.evt = _evt ?? new AutoResetEvent(false);
            this.device = _device;
            this.waitResponse = false;
        }
        public CRequestQueue(Int64 _id, CGenericDevice _device, AutoResetEvent _evt, Boolean _waitResponse)
        {
            this.id = _id;
            this.evt = _evt ?? new AutoResetEvent(false);
            this.device = _device;
            this.waitResponse = _waitResponse;
        }
        /// <summary>
        /// The other two constructors leave action at its default value.
        /// </summary>
        public CRequestQueue(Int64 _id, CGenericDevice _device, AutoResetEvent _evt, EDeviceAction _action)
        {
            this.id = _id;
            this.evt = _evt ?? new AutoResetEvent(false);
            this.device = _device;
            this.action = _action;
            this.waitResponse = false;
        }
    }
}
