/*
 * Pairs a response object with an Int64 id; the constructor stores both values as given, without
 * checks.
 */
using System;
using System.Collections.Concurrent;
using Telvirex.TWS.GenericClass;
using TWS_Context;
using TWS_Constants;


namespace Telvirex.TWS.Server
{
    public class CResponseQueue
    {
        public Int64 id;
        public object response;
        public CResponseQueue(Int64 _id, object _response)
        {
            this.id = _id;  
            this.response = _response;
        }
    }

}
