/*
 * Declares what a device or application can ask of a CTI monitor: bind a device to a PBX link,
 * register a request and wait for or fetch its answer, find a device by number, run call-control
 * and forwarding commands, start and stop monitoring, and shut down. CGenericMonitor implements
 * it; there, GetMyProvider binds the device to the first link in genericProvider, and
 * waitResponseEvent answers EError.ProviderResponseTimeout because the base keeps no requests.
 * Most commands report their outcome as an EError rather than by throwing.
 */
using TWS_Constants;
using TWS_Database;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>A CTI monitor as the devices of an application use it (CGenericApplication.m_genericMonitor).</summary>
    public partial interface IGenericMonitor
    {
        /// <summary>Binds the device to the monitor's PBX link that serves it (m_provider); returns the link's guid, null when none does.</summary>
        string GetMyProvider(IGenericDevice genericDevice, bool bInit);

        /// <summary>Registers a request to the PBX whose answer a device waits for (waitResponseEvent), by its invoke id.</summary>
        void addDeviceRequest(long requestId, CGenericDevice device);
        /// <summary>
        /// The waitResponse flag is the only difference from the overload above; CGenericMonitor's
        /// overrides of all three overloads do nothing, so a monitor type that tracks requests must
        /// override them.
        /// </summary>
        void addDeviceRequest(long requestId, CGenericDevice device, bool waitResponse);
        /// <summary>
        /// The request is passed as a plain object, so the implementation decides its type and how
        /// it finds the invoke id inside it.
        /// </summary>
        void addDeviceRequest(object request);
        /// <summary>Waits for the answer to the request (EError.None when it came).</summary>
        EError waitResponseEvent(long requestId);
        /// <summary>The request registered under the id (with its response once it came), null when there is none.</summary>
        object findDeviceRequestObject(long requestId);
        /// <summary>The monitor's device of that number, null when it has none.</summary>
        object getDeviceByNumber(string deviceNumber);

        /// <summary>
        /// Many commands come in pairs: one takes the call id with the device, while the one
        /// suffixed Active or Queued, or with no suffix for Retrieve's Held, takes the device
        /// alone.
        /// </summary>
        EError AnswerCall(string szCall, string szDevice);
        EError AnswerCallQueued(string szDevice);
        EError AutoAnswerCallFrom(string szDevice, string szFrom);
        EError AutoAnswerCallFrom2(string szDevice, string szFrom, string szCaller);
        EError ClearConnectionActive(string szDevice);
        EError ClearConnection(string szCall, string szDevice);
        EError ConferenceClearConnection(string szCall, string szDevice, string szOtherDevice);
        EError ConferenceCall(string szActiveCall, string szActiveDev, string szHeldCall, string szHeldDev);
        EError ConferenceCallActive(string szDevice);
        EError ConsultationCall(string szCall, string szDevice, string szTo);
        EError ConsultationCallActive(string szDevice, string szTo);
        EError DivertCall(string szCall, string szDevice, string szTo);
        EError DivertCallActive(string szDevice, string szTo);
        EError DivertCallQueued(string szDevice, string szTo);
        EError IntrudeConnectionActive(string szDevice);
        EError IntrudeConnection(string szCall, string szDevice);
        EError HoldCall(string szCall, string szDevice);
        EError HoldCallActive(string szDevice);
        EError MakeCallTovmNumber(string szDevice);
        EError MakeCall(string szDevice, string szTo);
        EError MakeCallWithID(string szDevice, string szTo, string id);
        EError InterceptCall(string szDevice, string szTo);
        EError ReconnectCall(string szCall, string szDevice);
        EError ReconnectCallActive(string szDevice);
        EError RetrieveCall(string szCall, string szDevice);
        EError RetrieveCallHeld(string szDevice);
        EError RejectOfferingCall(string szCall, string szDevice);
        EError SingleStepTransfer(string szCall, string szDevice, string szTo);
        EError SingleStepTransferActive(string szDevice, string szTo);
        EError TransferCall(string szCall, string szDevice, string szHeldCall, string szHeldDevice);
        EError TransferCallActive(string szDevice);
        EError ParkCall(string szCall, string szDevice, string szTo);
        EError ParkCallActive(string szDevice, string szTo);
        EError SendFacility(string szDevice, string prefix, string szArg);
        EError SetAgentState(string szDevice, string agentID, int p);
        EError AgentLogin(string szDevice, string agentDevice, string agentID, string agentGroup, string password);
        EError AgentLogout(string szDevice, string agentID, string password);
        EError SnapshotDevice(string szDevice);
        EError DivertCallFromQueue(string szCall, string szDevice, string szTo);
        /// <summary>
        /// Besides the EError, the query hands back a long through Id.
        /// </summary>
        EError QueryDevice(string szDevice, short intFeature, out long Id);
        CForwardInfo QueryDeviceForwardInfo(string szDevice);
        EError SetForward(string szDevice, short intFeature, short intForwardType, string szForwardNum, out long Id);
        /// <summary>
        /// Takes the forwards to remove and the forwards to set in one call and returns a
        /// CForwardInfo, unlike SetForward, which handles one feature and type at a time.
        /// </summary>
        CForwardInfo SetAllForwards(string szDevice, CForwardInfo fwdToDelete, CForwardInfo fwdToSet);
        EError SetMessageLight(string szDevice, bool bState);
        int QueryAgentState(string szDevice);
        EError ActionSendDTMFCallActive(string szDevice, string szDTMF);
        /// <summary>
        /// StartMonitorOnly and StartAdminMonitor are separate entry points; the admin one names
        /// the PBX link by its guid, the key CGenericMonitor uses in genericProvider.
        /// </summary>
        EError StartMonitor(IGenericDevice device);
        EError StartMonitorOnly(IGenericDevice device);
        EError StartAdminMonitor(IGenericDevice genericDevice, string pbxLinkGuid);
        /// <summary>
        /// StopMonitor is overloaded: this one takes the device object, the later one its
        /// identifier as a string.
        /// </summary>
        EError StopMonitor(IGenericDevice device);
        EError ResetMonitor(IGenericDevice genericDevice);
        EError WebStartCTIMonitor(string szApp, string szDevice);
        EError WebStopCTIMonitor(string szApp, string szDevice);
        /// <summary>
        /// In CGenericMonitor, devices listed in virtualSipDevice are started again by the register
        /// thread whenever their m_LastError is not ServerErrorConnected.
        /// </summary>
        EError WebRegisterVirtualSip(string szApp, string szDevice);
        EError WebUnRegisterVirtualSip(string szApp, string szDevice);
        void StartWatchDogCallThread();
        /// <summary>
        /// The conversation queues take the connection, and for speaker updates also the device, by
        /// ref.
        /// </summary>
        void addConversationInCallLogQueue(CGenericConnection genericConnexion);
        void addConversationInSpeakerUpdateQueue(ref CGenericDevice genericDevice, ref CGenericConnection genericConnexion);
        void addQueueConversationInSpeakerUpdateQueue(ref CGenericDevice genericDevice, ref CGenericConnection genericConnexion);
        /// <summary>
        /// These five parameters match IGenericDeviceList.AddSupervisor, which records a client
        /// supervising a device.
        /// </summary>
        EError WebStartCTIMonitor(string szApp, string szDevice, string szIpClient, int iPort, int iAlertType);
        /// <summary>
        /// Takes the client's address and port but no alert type, unlike the start overload above.
        /// </summary>
        EError WebStopVTIMonitor(string szApp, string szDevice, string szIpClient, int iPort);
        EError StopMonitor(string genericDevice);
        EError WebResetDeviceMonitor(string szDevice);
        /// <summary>The same three for the user's device named by its guid (CDevice.Guid).</summary>
        EError WebStartCTIMonitorByToken(string szApp, string tokenGuid);
        EError WebStopCTIMonitorByToken(string szApp, string tokenGuid);
        EError WebResetCTIMonitorByToken(string szApp, string tokenGuid);
        void Shutdown();

        /// <summary>
        /// CGenericMonitor receives its type through its constructor and stores it in
        /// m_monitorType.
        /// </summary>
        EMonitorType MonitorType { get; set; }
        EError AlternateCall(string szActiveCall, string szActiveDev, string szHeldCall, string szHeldDev);
        EError AlternateCallActive(string szDevice);
        EError AcceptOfferingCall(string szCall, string szDevice);
        /// <summary>
        /// Extends AcceptOfferingCall with a forward number and an integer delay.
        /// </summary>
        EError AcceptOfferingCallWithForwardInfo(string szCall, string szDevice, string szForwardNumber, int delay);
        EError Bis(string szDevice);
        string GetBisNumber(string szDevice);
        EError CallbackConnection(string szCall, string szDevice);
        EError CallbackConnectionActive(string szDevice);
        EError ForwardUpdate(string szDevice);
        string GetDevicevmNumber(string szDevice);
        /// <summary>
        /// The next-action calls come as setter and getter pairs, each with a by-call form and an
        /// Active form.
        /// </summary>
        EError SetNextActionCall(string szCall, string szDevice, string szAction);
        EError SetNextActionCallActive(string szDevice, string szAction);
        string GetNextActionCall(string szCall, string szDevice);
        string GetNextActionCallActive(string szDevice);
    }
}
