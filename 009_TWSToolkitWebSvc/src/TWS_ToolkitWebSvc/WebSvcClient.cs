using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Net.Sockets;
using Telvirex.TWS.GenericClass;
using TWS_Context;
using TWS_Database;
using TWS_Constants;
using TWS_Factory;
using TWS_Interfaces;
using System.Threading;

namespace TWS_ToolkitWebSvc {
    /// <summary>
    /// These stubs enable to call a procedure in an asynchronous way
    /// When a virtual sip receive an event on the connection with the TelLink processus, the event can be handled in 
    /// synchrone or asynchrone way. If the monitor containing virtual SIPs has the flag asynchHandle = true, then the sip must
    /// not wait for the completion of event handling, since the Telink processus wait for a value to be returned. 
    /// A virtual sip receive a call of RecvfromTelink by the event queue manager, then the handling event is managed, if 
    /// a query to the webService are issued to get values, we fall into deadlock, I decided to handle the event 
    /// asynchronously.
    /// </summary>
    /// <param name="idEventGuid">The event's guid.</param>
    /// <returns>An event</returns>
    public delegate CTLKGenericEvent GetEventProcedureAsyncStub(string idEventGuid);
    public delegate CContact ResolveProcedureAsyncStub(string tokenGuid, string number);

    [ServiceContract]
    public interface IToolkitWebSvc {
        /// <summary>
        /// Establish the user context
        /// it MUST be the first function to be called when operating with the interface
        /// A token is returned and has to be use on any other calls.
        /// </summary>
        /// <param name="tokenGuid">The token of a person for which the context has to be computed</param>
        /// <param name="withMonitor">A boolean value indicating if monitoring of Telephony Link should be started. Monitoring is needed if notifications should be sent to
        /// the client by calling function "notify" of interface "ICallback"</param>
        /// <param name="where"></param>
        /// <returns>A CResult containing the status of the operastion performed</returns>
        CResult InitContext(string tokenGuid, bool withMonitor, EWhereToExecute where = EWhereToExecute.None);

        /// <summary>
        /// Init a context, with a user guid.
        /// </summary>
        /// <param name="userGuid">The user Guid</param>
        void InitContextByUserGuid(string userGuid);

        /// <summary>
        /// Initialize the device context for processes which does not have contexts (particularly things which are not from the web like a telink callback).
        /// </summary>
        /// <param name="deviceNumber">The device or protocol of the device</param>
        /// <param name="deviceType">The type of the device (only telephony supported for the moment)</param>
        /// <returns></returns>
        CResult InitDeviceContext(string deviceNumber, EGuidType deviceType);

        /// <summary>
        /// Initialize the device context for processes which does not have contexts (particularly things which are not from the web like a telink callback).
        /// </summary>
        /// <param name="domainGuid">The Guid of the domain the device is in</param>
        /// <param name="deviceNumber">The device or protocol of the device</param>
        /// <param name="where"></param>
        /// <param name="userFound"></param>
        /// <returns></returns>
        CResult InitDeviceContext(string domainGuid, string deviceNumber, EWhereToExecute where = EWhereToExecute.None, CContact userFound = null);

        /// <summary>
        /// Called by a resolver to get the monitor corresponding to a user
        /// </summary>
        /// <param name="protocol">"Protocol is a telephony interface that TWS knows: CSTA1_V7, CSTA1_V5, SIP, ACCORD20, TELL... </param>
        /// <param name="domainGuid">"the domain identifier</param>
        /// <returns>The corresponding monitor.</returns>
        IGenericMonitor getGenericMonitor(EProtocol protocol, string domainGuid);

        /// <summary>
        /// Get a Generic Monitor by string.
        /// </summary>
        /// <param name="protocol">The protocol</param>
        /// <param name="domainGuid">The domain guid</param>
        /// <returns>The generic monitor</returns>
        IGenericMonitor getGenericMonitorByString(string protocol, string domainGuid);

        [OperationContract]
        CGenericEvent TWs_WaitForGenricEvent();

        [OperationContract]
        [WebInvoke(Method = "GET")]
        CGenericConnection TWS_GetCGenericConnectionTest();

        [WebInvoke(Method = "GET")]
        [OperationContract]
        string TWS_GetErrorMsg(int error);

        bool IsMyDevice(string Device);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        bool TWS_IsMyDevice(string tokenGuid, string Device);

        string getMyvmNumber(string userGuid);

        [OperationContract]
        [WebInvoke(Method = "GET")]

        /// <summary>
        /// Resolve a number
        /// </summary>
        /// <param name="tokenGuid">The token guid for the user</param>
        /// <param name="number">The number</param>
        /// <returns>A CContact</returns>
        CContact TWS_Resolve(string tokenGuid, string number);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        CGenericUser TWS_ResolveForCall(string tokenGuid, string number);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        CContact TWS_ResolveForSupervistion(string tokenGuid, string supervisedNumber, string searchNumber);

        [OperationContract(AsyncPattern = true)]
        [WebInvoke(Method = "GET")]
        IAsyncResult BeginResolve(string tokenGuid, string number, AsyncCallback callback, object asyncState);

        CContact EndResolve(IAsyncResult result);

        /// <summary>
        /// Convert a number according to the user's PBX prefix
        /// </summary>
        /// <param name="tokenGuid">The user's token</param>
        /// <param name="szTo">The number</param>
        /// <returns>A string containing the formatted number</returns>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        string TWS_NormalizeNumber(string tokenGuid, string szTo);

        string NormalizeNumber(string szTo);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        string TWS_NormalizeSMSNumber(string tokenGuid, string szTo);

        string NormalizeSMSNumber(string guidDomain, string szTo);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        string TWS_ResolveNumber(string tokenGuid, string szTo);

        /// <summary>
        /// Resolve the number, without the context.
        /// </summary>
        /// <param name="tokenGuid">The token</param>
        /// <param name="userGuid">The user guid (can be empty if there is a context in the session)</param>
        /// <param name="szTo">The number to resove</param>
        /// <returns>A number where the prefix has been resolved</returns>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        string TWS_ResolveNumberByUserGuid(string tokenGuid, string userGuid, string szTo);

        string TWS_ResolveNumber(string szTo);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        void TWS_StartSysLog(string domainGuid, string protocol, string Ip);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        void TWS_StopSysLog(string domainGuid, string protocol);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        void TWS_StartPduTrace(string domainGuid, string protocol, string device);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        void TWS_StopPduTrace(string domainGuid, string protocol);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        void TWS_StartRawPduTrace();

        [WebInvoke(Method = "GET")]
        [OperationContract]
        void TWS_StopRawPduTrace();

        // Called when an event occurs.
        string TWS_WaitForGenericEvent(string tokenGuid);

        CGenericConnection TWS_QueryConnection(string tokenGuid, string szDevice, string szCall);

        /// <summary>
        /// Query more than one connection.
        /// </summary>
        /// <param name="szDevice">The device</param>
        /// <returns>A generic connection</returns>
        CGenericConnection TWS_QueryConnectionActiveFromAllDomain(string szDevice);

        /// <summary>
        /// Query more than one connection.
        /// </summary>
        /// <param name="togenGuid">The token</param>
        /// <param name="szDevice">The device</param>
        /// <returns>A generic Connection</returns>
        CGenericConnection[] TWS_QueryConnectionsByDevice(string togenGuid, string szDevice);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        CGenericCCo[] TWS_QueryCCosByDevice(string tokenGuid, string szDevice);

        CGenericCCo[] TWS_QueryCCosByDefaultDevice(string tokenGuid);

        CGenericConnection TWS_GetActiveConnection(string tokenGuid, string szDevice);

        CGenericCCo TWS_GetActiveCCo(string tokenGuid, string szDevice);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        string TWS_GetDevicevmNumber(string tokenGuid, string szDevice);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        bool TWS_SetNextActionCall(string tokenGuid, string szCall, string szDevice, string szAction);

        bool TWS_SetNextActionCallActive(string tokenGuid, string szDevice, string szAction);

        /// <summary>
        /// Executes an action on a call specified by callid and deviceid.
        /// </summary>
        /// <param name="tokenGuid">Context key</param>
        /// <param name="szCall">call identifier</param>
        /// <param name="szDevice">device identifier</param>
        /// <param name="szTo">destination number</param>
        /// <returns></returns>
        bool TWS_ExecNextActionCall(string tokenGuid, string szCall, string szDevice, string szTo);

        bool TWS_ExecNextActionCallActive(string tokenGuid, string szDevice, string szTo);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        bool TWS_SendUdpMessage(string tokenGuid, string szDevice, string szSender, string szMessage, string szApp);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_WebStartMonitor(string tokenGuid, string szApp, string szDevice);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_WebStopMonitor(string tokenGuid, string szApp, string szDevice);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        bool TWS_StopMonitor(string tokenGuid, string szDevice);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_WebResetDeviceMonitor(string tokenGuid, string szDevice);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_WebRegisterVirtualSip(string tokenGuid, string szApp, string szDevice);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_WebUnRegisterVirtualSip(string tokenGuid, string szApp, string szDevice);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_ActionSendDTMFActiveCall(string tokenGuid, string szDevice, string szDTMF);

        /// <summary>
        /// Answers a call ringing during a call. the device^must not be ringing.
        /// </summary>
        /// <param name="tokenGuid">The context GUID</param>
        /// <param name="szCall">The call ID</param>
        /// <param name="szDevice">The device ID</param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_AcceptOfferingCall(string tokenGuid, string szCall, string szDevice);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_AlternateCall(string tokenGuid, string szActiveCall, string szActiveDev, string szHeldCall, string szHeldDev);

        /// <summary>
        /// Initiate an Alternate Call between the two conenctions specified.
        /// </summary>
        /// <param name="tokenGuid">The contexkey</param>
        /// <param name="szDevice">Devices Id</param>
        /// <returns></returns>
        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_AlternateCallActive(string tokenGuid, string szDevice);

        /// <summary>
        /// Initiate an alternate call with the given context. 
        /// </summary>
        /// <param name="tokenGuid"></param>
        /// <returns></returns>
        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_AlternateCallActiveByDefaultDevice(string tokenGuid);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        string TWS_GetBisNumber(string tokenGuid, string szDevice);

        /// <summary>
        /// Transfer or bridge a call to a ringing call. 
        /// </summary>
        /// <param name="tokenGuid">The contexkey</param>
        /// <param name="szDevice">The device UserGuid</param>
        /// <returns></returns>
        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_Bis(string tokenGuid, string szDevice);

        /// <summary>
        /// Transfer or bridge a call to a ringing call. 
        /// </summary>
        /// <param name="tokenGuid"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_BisByDefaultDevice(string tokenGuid);

        /// <summary>
        /// Answers a call ringing at the device.
        /// </summary>
        /// <param name="tokenGuid">The contexkey</param>
        /// <param name="szCall">The call Id</param>
        /// <param name="szDevice">The device UserGuid</param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_AnswerCall(string tokenGuid, string szCall, string szDevice);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_AnswerCallQueued(string tokenGuid, string szDevice);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_AnswerCallQueuedByDefaultDevice(string tokenGuid);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_AutoAnswerCallFrom(string tokenGuid, string szDevice, string szFrom);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_AutoAnswerCallFromByDefaultDevice(string tokenGuid, string szFrom);

        /// <summary>
        /// Callback intended to a phone.
        /// </summary>
        /// <param name="tokenGuid">The contextId</param>
        /// <param name="szCall">The callId</param>
        /// <param name="szDevice">The device UserGuid</param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_CallbackConnection(string tokenGuid, string szCall, string szDevice);

        /// <summary>
        /// Callback of an active call.
        /// </summary>
        /// <param name="tokenGuid">The contextId</param>
        /// <param name="szDevice">The device UserGuid</param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_CallbackConnectionActive(string tokenGuid, string szDevice);

        /// <summary>
        /// Clear a specific call.
        /// </summary>
        /// <param name="tokenGuid">the contextId</param>
        /// <param name="szCall">the callId</param>
        /// <param name="szDevice">the deviceaui id</param>
        /// <returns>-shortvalue-</returns>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_ClearConnection(string tokenGuid, string szCall, string szDevice);

        /// <summary>
        /// Clear a specific call.
        /// </summary>
        /// <param name="tokenGuid">the contextId</param>
        /// <param name="szCall">the callId</param>
        /// <param name="szDevice">the deviceaui id</param>
        /// <returns>-shortvalue-</returns>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_ConferenceClearConnection(string tokenGuid, string szCall, string szDevice, string szotherDevice);

        /// <summary>
        /// Clear the active call. We are here in doing clear connection the activecall find in the device and not clear connection a device call.
        /// </summary>
        /// <param name="tokenGuid">the user's token</param>
        /// <param name="szDevice">the device's guid</param>
        /// <returns>A integer resulting.</returns>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_ClearConnectionActive(string tokenGuid, string szDevice);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_ClearActiveCallByDefaultDevice(string tokenGuid);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_ClearConnectionActiveByDefaultDevice(string tokenGuid);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_ConferenceCall(string tokenGuid, string szActiveCall, string szActiveDev, string szHeldCall, string szHeldDev);

        /// <summary>
        /// Conference call active with the the device given a context.
        /// </summary>
        /// <param name="tokenGuid">the context</param>
        /// <param name="szDevice">The device id</param>
        /// <returns></returns>
        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_ConferenceCallActive(string tokenGuid, string szDevice);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_ConferenceCallActiveByDefaultDevice(string tokenGuid);

        /// <summary>
        /// perform a Consultation call.
        /// </summary>
        /// <param name="tokenGuid">The contextId</param>
        /// <param name="szCall">The callId</param>
        /// <param name="szDevice">The device UserGuid</param>
        /// <param name="szTo">The destination</param>
        /// <returns></returns>
        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_ConsultationCall(string tokenGuid, string szCall, string szDevice, string szTo);

        /// <summary>
        /// Making a consultation call with the active call.
        /// </summary>
        /// <param name="tokenGuid">The contextId</param>
        /// <param name="szDevice">The device UserGuid</param>
        /// <param name="szTo">The destination</param>
        /// <returns></returns>
        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_ConsultationCallActive(string tokenGuid, string szDevice, string szTo);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_ConsultationCallActiveByDefaultDevice(string tokenGuid, string szTo);

        /// <summary>
        /// Diverts a call.
        /// </summary>
        /// <param name="tokenGuid">The contextId</param>
        /// <param name="szCall">The call Id</param>
        /// <param name="szDevice">The device UserGuid</param>
        /// <param name="szTo">The distination</param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_DivertCall(string tokenGuid, string szCall, string szDevice, string szTo);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_DivertCallFromQueue(string tokenGuid, string szCall, string szDevice, string szTo);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_DivertCallFromQueue2(string tokenGuid, string szCall, string szDevice, string szTo, string szCaller);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_DivertCallActive(string tokenGuid, string szDevice, string szTo);

        /// <summary>
        /// Diverce a queued call.
        /// </summary>
        /// <param name="tokenGuid">The contextId</param>
        /// <param name="szDevice">The device UserGuid</param>
        /// <param name="szTo">The destination</param>
        /// <returns></returns>
        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_DivertCallQueued(string tokenGuid, string szDevice, string szTo);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_DivertCallQueuedByDefaultDevice(string tokenGuid, string szTo);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_DivertQueueCall(string tokenGuid, string szCall, string szDevice, string szTo);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_HoldCall(string tokenGuid, string szCall, string szDevice);

        /// <summary>
        /// Hold a call.
        /// </summary>
        /// <param name="tokenGuid">Context Guid.</param>
        /// <param name="szDevice">The device UserGuid</param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_HoldCallActive(string tokenGuid, string szDevice);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_HoldCallActiveByDefaultDevice(string tokenGuid);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_InterceptCall(string tokenGuid, string szDevice, string szTo);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_InterceptCallByDefaultDevice(string tokenGuid, string szTo);

        /// <summary>
        /// Make a call.
        /// </summary>
        /// <param name="tokenGuid">Context Guid</param>
        /// <param name="szDevice">The device UserGuid</param>
        /// <param name="szTo">The destination</param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_MakeCall(string tokenGuid, string szDevice, string szTo);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_MakeCallByDefaultDevice(string tokenGuid, string szTo);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_MakeCallbackByDefaultDevice(string tokenGuid, string szNum1, string szNum2);

        /// <summary>
        /// Ask for informations about a device.
        /// </summary>
        /// <param name="tokenGuid">Context Guid.</param>
        /// <param name="userGuid">The user Guid</param>
        /// <param name="f"></param>
        /// <returns></returns>
        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_QueryDevice(string tokenGuid, string userGuid, short f);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        CForwardInfo TWS_QueryDeviceForwardInfo(string tokenGuid, string userGuid);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        CForwardInfo TWS_QueryDeviceForwardInfoByDevice(string tokenGuid, string szDevice);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_SetForwardOn(string tokenGuid, string userGuid, string szTo, short intType);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_SetForwardOnByDevice(string tokenGuid, string szDevice, string szTo, short intType);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_SetForwardOff(string tokenGuid, string userGuid, short intType);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_SetForwardOffByDevice(string tokenGuid, string szDevice, short intType);

        /// <summary>
        /// set's both forwards with one function call, deletes the old one first
        /// </summary>
        /// <param name="tokenGuid"></param>
        /// <param name="UserGuid"></param>
        /// <param name="fwdToDelete"></param>
        /// <param name="fwdToSet"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        CForwardInfo TWS_SetAllForwards(string tokenGuid, string userGuid, CForwardInfo fwdToDelete, CForwardInfo fwdToSet);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_ForwardUpdate(string tokenGuid, string userGuid);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_SetMessageLight(string tokenGuid, string userGuid, bool bState);

        /// <summary>
        /// snapshot a device
        /// </summary>
        /// <param name="tokenGuid"></param>
        /// <param name="szDevice"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_SnapshotDevice(string tokenGuid, string szDevice);

        /// <summary>
        /// reconnect a device
        /// </summary>
        /// <param name="tokenGuid"></param>
        /// <param name="szCall"></param>
        /// <param name="szDevice"></param>
        /// <param name="szHeldCall"></param>
        /// <param name="szHeldDevice"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_ReconnectCall(string tokenGuid, string szCall, string szDevice, string szHeldCall, string szHeldDevice);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_ReconnectCallActive(string tokenGuid, string szDevice);

        /// <summary>
        /// Reconnect a call.
        /// </summary>
        /// <param name="tokenGuid">The context Guid.</param>
        /// <returns></returns>
        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_ReconnectCallActiveByDefaultDevice(string tokenGuid);

        /// <summary>
        /// Retrieve a held call.
        /// </summary>
        /// <param name="tokenGuid">The context Guid</param>
        /// <param name="szCall">The call Id</param>
        /// <param name="szDevice">The device Id</param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_RetrieveCall(string tokenGuid, string szCall, string szDevice);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_RetrieveCallHeld(string tokenGuid, string szDevice);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_RetrieveCallHeldByDefaultDevice(string tokenGuid);

        /// <summary>
        /// Single step transfer a call to a device.
        /// </summary>
        /// <param name="tokenGuid">The context key</param>
        /// <param name="szCall">The callId</param>
        /// <param name="szDevice">The device UserGuid</param>
        /// <param name="szTo">The destination device UserGuid</param>
        /// <returns></returns>
        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_SingleStepTrans(string tokenGuid, string szCall, string szDevice, string szTo);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_SingleStepTransActive(string tokenGuid, string szDevice, string szTo);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_SingleStepTransActiveByDefaultDevice(string tokenGuid, string szTo);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_TransferCall(string tokenGuid, string szCall, string szDevice, string szHeldCall, string szHeldDev);

        /// <summary>
        /// Transfer a call.
        /// </summary>
        /// <param name="tokenGuid">Context key</param>
        /// <param name="szDevice">The device</param>
        /// <returns></returns>
        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_TransferCallTransActive(string tokenGuid, string szDevice);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_TransferCallActiveByDefaultDevice(string tokenGuid);

        /// <summary>
        /// Park a call.
        /// </summary>
        /// <param name="tokenGuid">Context key</param>
        /// <param name="szCall">The callId</param>
        /// <param name="szDevice">The device UserGuid</param>
        /// <param name="szTo">The destination device UserGuid</param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_ParkCall(string tokenGuid, string szCall, string szDevice, string szTo);
        

        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_ParkCallActiveByDefaultDevice(string tokenGuid, string szTo);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_SendFacility(string tokenGuid, string szPrefix, string szArg);

        /// <summary>
        /// Set the state of an agent.
        /// </summary>
        /// <param name="tokenGuid">The context</param>
        /// <param name="agentId">The agent Id</param>
        /// <param name="state">The state</param>
        /// <returns></returns>
        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_SetAgentState(string tokenGuid, string agentId, int state);

        /// <summary>
        /// Agent login to a group.
        /// </summary>
        /// <param name="tokenGuid">The context</param>
        /// <param name="szDevice">The device </param>
        /// <param name="agentDevice">The agents device</param>
        /// <param name="agentID">The agents id</param>
        /// <param name="agentGroup">The agentsgroup</param>
        /// <param name="password">The password</param>
        /// <returns></returns>
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract]
        int TWS_AgentLogin(string tokenGuid, string szDevice, string agentDevice, string agentID, string agentGroup, string password);

        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract]
        int TWS_AgentLogout(string tokenGuid, string szDevice, string agentID, string password);

        /// <summary>
        /// Ask the queue for its current status.
        /// </summary>
        /// <param name="tokenGuid">The context to operated on</param>
        /// <param name="szDevice">The Device on which the query is done</param>
        /// <returns></returns>
        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_QueryAgentState(string tokenGuid, string szDevice);

        /// <summary>
        /// Query agetn state, by token context.
        /// </summary>
        /// <param name="tokenGuid">the token context</param>
        /// <returns>Agent state</returns>
        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_QueryAgentStateByDefaultDevice(string tokenGuid);

        /// <summary>
        /// Get Device set list.
        /// </summary>
        /// <param name="tokenGuid">The Id.</param>
        /// <param name="szDevice">The device GUid.</param>
        /// <returns>List of generic Device set</returns>
        [WebInvoke(Method = "GET")]
        [OperationContract]
        CGenericDeviceSet[] TWS_GetMyDeviceSetList(string tokenGuid, string szDevice);

        /// <summary>
        /// Set my active device set.
        /// </summary>
        /// <param name="tokenGuid">The guid</param>
        /// <param name="szDevice">The device guid</param>
        /// <param name="szId">The device id</param>
        /// <returns></returns>
        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_SetMyActiveDeviceSet(string tokenGuid, string szDevice, string szId);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_SetMyActiveDeviceSetByName(string tokenGuid, string szDevice, string szName);

        int TWS_SetForwardByFacility(string szTo, string szType);

        /// <summary>
        /// Add Call data.
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="data">The data</param>
        /// <param name="add">Add</param>
        /// <returns>-1 on errorelse 0</returns>
        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_SetCallData(string key, string data, bool add);

        /// <summary>
        /// Get the call data for a key.
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>-1 on error else the data</returns>
        [WebInvoke(Method = "GET")]
        [OperationContract]
        string TWS_GetCallData(string key);

        /// <summary>
        /// Change the key of some Call data.
        /// </summary>
        /// <param name="oldkey">oldkey</param>
        /// <param name="newkey">newkey</param>
        /// <returns>-1 on error else 0</returns>
        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_ChangeKeyCallData(string oldkey, string newkey);

        int TWS_vmExecByDefaulDevice(string vmProfile, string szSequence);
        string TWS_vmGetMyProfil(string vmNumber);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        CProviderInfos[] TWS_GetProvidersState(string domainGuid, EProtocol protocol);

        [WebInvoke(Method = "GET")]
        [OperationContract]
        CDeviceInfos[] TWS_GetDevicesState(string domainGuid, EProtocol protocol, string firstNumber, string lastNumber);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        void TWS_SendMessageEvent(string tokenGuid, string _userGuid, string _class, string _application, string _xmlEvent);

        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_OpenMakeCallByDefaultDevice(string tokenGuid, string szTo);

        /// <summary>
        /// Start a call (hold and conference).
        /// </summary>
        /// <param name="tokenGuid">The token Id</param>
        /// <param name="szDevice">The device UserGuid</param>
        /// <param name="szTo">The destination guid</param>
        /// <returns></returns>
        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_OpenMakeCall(string tokenGuid, string szDevice, string szTo);

        /// <summary>
        /// Make two call transfer, in a specific group.
        /// </summary>
        /// <param name="DomainName"></param>
        /// <param name="GroupName"></param>
        /// <param name="FirstCall"></param>
        /// <param name="SecondCall"></param>
        /// <returns></returns>
        [WebInvoke(Method = "GET")]
        [OperationContract]
        int TWS_Make2CallTransferInGroup(string DomainName, string GroupName, string FirstCall, string SecondCall);

        /// <summary>
        /// Connect to the event service.
        /// </summary>
        /// <param name="tokenGuid">The token guid for the user</param>
        /// <returns>the event Id</returns>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        string TWS_ConnectToEventService(string tokenGuid);

        /// <summary>
        /// Disconnect from the event service.
        /// </summary>
        /// <param name="eventId">The event's guid</param>
        /// <returns>The status</returns>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        int TWS_DisconnectFromEventService(string eventId);

        /// <summary>
        /// Recieve the event with the event Id 
        /// </summary>
        /// <param name="eventId">The event Id.</param>
        /// <returns>the event</returns>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        CTLKGenericEvent TWS_GetEvent(string eventId);

        /// <summary>
        /// Get user's presence
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        CMiniPresence TWS_GetUserPresence(string username_or_email);

        /// <summary>
        /// Get the API keys of the company
        /// </summary>
        /// <param name="guidCompany">The company guid</param>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        CResult<CApiKey[]> TWS_GetApiKeys(string guidCompany);

        /// <summary>
        /// Create an API key
        /// </summary>
        /// <param name="servername">The name of the garant server</param>
        /// <param name="guidCompany">The guid company the api key will be usable</param>
        /// <param name="ownerguid">Person that can manage the API Key</param>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        CApiKey TWS_CreateApiKey(string servername, string guidCompany, string ownerguid);

        /// <summary>
        /// Delete an API key
        /// </summary>
        /// <param name="apiKeyGuid">The api key guid</param>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        CResult TWS_DeleteApiKey(string apiKeyGuid);
    }
}
