/*
 * Routes a client's call-control and monitoring requests to the monitored device of the given
 * number. Most requests hand the number and a lambda to onDevice. onDevice looks the number up in
 * Devices; when no CGenericDevice is found it logs and returns Error_Missing_Device, and otherwise
 * it returns whatever the device's own method returns. Getters such as QueryAgentState,
 * GetBisNumber or GetNextActionCall look the device up directly and answer null or -1 instead of
 * an error code. Monitoring adds a device to Devices before the device's StartMonitor and removes
 * it after its StopMonitor. The token variants first resolve a device guid to a user's device
 * through the database.
 */
using System;
using System.Linq;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_Logger;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>The monitor's call control as its clients call it (IGenericMonitor): each request finds the monitored device of
    /// that number and asks it (a device type implements what its PBX can do); a number the monitor does not monitor gets
    /// Error_Missing_Device.</summary>
    public partial class CGenericMonitor
    {
        /// <summary>
        /// The lookup's own failure is Error_Missing_Device; any other value comes from the
        /// device's method unchanged, and an exception thrown by that method reaches the caller.
        /// </summary>
        private EError onDevice(string szDevice, Func<CGenericDevice, EError> request)
        {
            // A null number never reaches the indexer. A null Devices, or an entry that is not a
            // CGenericDevice, is treated like an unknown number.
            CGenericDevice device = szDevice == null ? null : Devices?[szDevice] as CGenericDevice;
            if (device == null)
            {
                // The warning names the domain (blank when the monitor has none), the delegate's
                // method name and the number that was asked for.
                CLogger.Warn("({0})->{1}: device {2} is not monitored", m_domain?.Name, request.Method.Name, szDevice);
                return EError.Error_Missing_Device;
            }

            return request(device);
        }

        public virtual EError AnswerCall(string szCall, string szDevice)
        {
            // The call id is passed through as given; which of the device's connections it names
            // is left to the device.
            return onDevice(szDevice, device => device.AnswerCall(szCall));
        }

        public virtual EError AnswerCallQueued(string szDevice)
        {
            return onDevice(szDevice, device => device.AnswerCallQueued());
        }

        public virtual EError AutoAnswerCallFrom(string szDevice, string szFrom)
        {
            return onDevice(szDevice, device => device.AutoAnswerCallFrom(szFrom));
        }

        public virtual EError ClearConnectionActive(string szDevice)
        {
            return onDevice(szDevice, device => device.ClearConnectionActive());
        }

        public virtual EError ClearConnection(string szCall, string szDevice)
        {
            return onDevice(szDevice, device => device.ClearConnection(szCall));
        }

        public virtual EError ConferenceClearConnection(string szCall, string szDevice, string szOtherDevice)
        {
            return onDevice(szDevice, device => device.ConferenceClearConnection(szCall, szOtherDevice));
        }

        public virtual EError ConferenceCall(string szActiveCall, string szActiveDev, string szHeldCall, string szHeldDev)
        {
            // Only the active side's device is looked up and asked; szHeldDev is not consulted,
            // and the held call is named to that device by its id alone.
            return onDevice(szActiveDev, device => device.ConferenceCall(szActiveCall, szHeldCall));
        }

        public virtual EError ConferenceCallActive(string szDevice)
        {
            return onDevice(szDevice, device => device.ConferenceCallActive());
        }

        public virtual EError ConsultationCall(string szCall, string szDevice, string szTo)
        {
            return onDevice(szDevice, device => device.ConsultationCall(szCall, szTo));
        }

        public virtual EError ConsultationCallActive(string szDevice, string szTo)
        {
            return onDevice(szDevice, device => device.ConsultationCallActive(szTo));
        }

        public virtual EError DivertCall(string szCall, string szDevice, string szTo)
        {
            return onDevice(szDevice, device => device.DivertCall(szCall, szTo));
        }

        public virtual EError DivertCallActive(string szDevice, string szTo)
        {
            return onDevice(szDevice, device => device.DivertCallActive(szTo));
        }

        public virtual EError DivertCallQueued(string szDevice, string szTo)
        {
            return onDevice(szDevice, device => device.DivertCallQueued(szTo));
        }

        public virtual EError IntrudeConnectionActive(string szDevice)
        {
            return onDevice(szDevice, device => device.IntrudeConnectionActive());
        }

        public virtual EError IntrudeConnection(string szCall, string szDevice)
        {
            return onDevice(szDevice, device => device.IntrudeConnection(szCall));
        }

        public virtual EError HoldCall(string szCall, string szDevice)
        {
            return onDevice(szDevice, device => device.HoldCall(szCall));
        }

        public virtual EError HoldCallActive(string szDevice)
        {
            return onDevice(szDevice, device => device.HoldCallActive());
        }

        public virtual EError MakeCallTovmNumber(string szDevice)
        {
            return onDevice(szDevice, device => device.MakeCallTovmNumber());
        }

        public virtual EError MakeCall(string szDevice, string szTo)
        {
            return onDevice(szDevice, device => device.MakeCall(szTo));
        }

        public virtual EError MakeCallWithID(string szDevice, string szTo, string id)
        {
            return onDevice(szDevice, device => device.MakeCallWithID(szTo, id));
        }

        public virtual EError InterceptCall(string szDevice, string szTo)
        {
            return onDevice(szDevice, device => device.InterceptCall(szTo));
        }

        public virtual EError ReconnectCall(string szCall, string szDevice)
        {
            return onDevice(szDevice, device => device.ReconnectCall(szCall));
        }

        public virtual EError ReconnectCallActive(string szDevice)
        {
            return onDevice(szDevice, device => device.ReconnectCallActive());
        }

        public virtual EError RetrieveCall(string szCall, string szDevice)
        {
            return onDevice(szDevice, device => device.RetrieveCall(szCall));
        }

        public virtual EError RetrieveCallHeld(string szDevice)
        {
            return onDevice(szDevice, device => device.RetrieveCallHeld());
        }

        public virtual EError SingleStepTransfer(string szCall, string szDevice, string szTo)
        {
            return onDevice(szDevice, device => device.SingleStepTransfer(szCall, szTo));
        }

        public virtual EError SingleStepTransferActive(string szDevice, string szTo)
        {
            return onDevice(szDevice, device => device.SingleStepTransferActive(szTo));
        }

        public virtual EError TransferCall(string szCall, string szDevice, string szHeldCall, string szHeldDevice)
        {
            // As with ConferenceCall, only szDevice is looked up; szHeldDevice is not consulted.
            return onDevice(szDevice, device => device.TransferCall(szCall, szHeldCall));
        }

        public virtual EError TransferCallActive(string szDevice)
        {
            return onDevice(szDevice, device => device.TransferCallActive());
        }

        public virtual EError ParkCall(string szCall, string szDevice, string szTo)
        {
            return onDevice(szDevice, device => device.ParkCall(szCall, szTo));
        }

        public virtual EError ParkCallActive(string szDevice, string szTo)
        {
            return onDevice(szDevice, device => device.ParkCallActive(szTo));
        }

        public virtual EError SendFacility(string szDevice, string prefix, string szArg)
        {
            return onDevice(szDevice, device => device.SendFacility(prefix, szArg));
        }

        public virtual EError SetAgentState(string szDevice, string agentID, int p)
        {
            return onDevice(szDevice, device => device.SetAgentState(agentID, p));
        }

        public virtual EError AgentLogin(string szDevice, string agentDevice, string agentID, string agentGroup, string password)
        {
            return onDevice(szDevice, device => device.AgentLogin(agentDevice, agentID, agentGroup, password));
        }

        public virtual EError AgentLogout(string szDevice, string agentID, string password)
        {
            return onDevice(szDevice, device => device.AgentLogout(agentID, password));
        }

        public virtual EError SnapshotDevice(string szDevice)
        {
            return onDevice(szDevice, device => device.SnapshotDevice());
        }

        public virtual EError DivertCallFromQueue(string szCall, string szDevice, string szTo)
        {
            return onDevice(szDevice, device => device.DivertCallFromQueue(szCall, szTo));
        }

        public virtual EError SetMessageLight(string szDevice, bool bState)
        {
            return onDevice(szDevice, device => device.SetMessageLight(bState));
        }

        public virtual EError ActionSendDTMFCallActive(string szDevice, string szDTMF)
        {
            return onDevice(szDevice, device => device.ActionSendDTMFCallActive(szDTMF));
        }
        public virtual EError AutoAnswerCallFrom2(string szDevice, string szFrom, string szCaller)
        {
            return onDevice(szDevice, device =>
            {
                // The caller is stored on the device first, so it is already set when
                // AutoAnswerCallFrom runs. It is set even if that request then fails, and it is
                // not cleared here.
                device.m_autoAnswerFromCaller = szCaller;
                return device.AutoAnswerCallFrom(szFrom);
            });
        }

        /// <summary>An offered call is rejected by clearing its connection at the device.</summary>
        public virtual EError RejectOfferingCall(string szCall, string szDevice)
        {
            // Rejecting is the same request as ClearConnection, so its results are that method's.
            return onDevice(szDevice, device => device.ClearConnection(szCall));
        }

        public virtual EError QueryDevice(string szDevice, short intFeature, out long Id)
        {
            // A lambda cannot capture an out parameter, so the device writes into this local
            // through ref and the value is copied out afterwards. An unmonitored number leaves Id
            // at 0, e.g. result Error_Missing_Device with Id 0.
            long id = 0;
            EError result = onDevice(szDevice, device => device.QueryDevice(intFeature, ref id));
            Id = id;
            return result;
        }

        public virtual EError SetForward(string szDevice, short intFeature, short intForwardType, string szForwardNum, out long Id)
        {
            // The capture works as in QueryDevice: Id is 0 whenever the device is not found, and
            // otherwise holds what SetForward wrote.
            long id = 0;
            EError result = onDevice(szDevice, device => device.SetForward(intFeature, intForwardType, szForwardNum, ref id));
            Id = id;
            return result;
        }

        /// <summary>The device's forwarding, asked of the PBX again (CGetExtentedForwardInfo; the answer updates it); null for a number
        /// the monitor does not monitor.</summary>
        public virtual CForwardInfo QueryDeviceForwardInfo(string szDevice)
        {
            // This lookup bypasses onDevice, so an unknown number logs no warning and yields null
            // rather than an error code.
            CGenericDevice device = Devices?[szDevice] as CGenericDevice;
            // A fresh CGetExtentedForwardInfo is built for each query and is given the device both
            // when it is built and when it is asked.
            return device == null ? null : new Telvirex.TWS.Server.CTI.CGetExtentedForwardInfo(device).GetExtentedForwardInfo(device);
        }

        public virtual CForwardInfo SetAllForwards(string szDevice, CForwardInfo fwdToDelete, CForwardInfo fwdToSet)
        {
            // The result is null when the device list is missing, when the number is not
            // monitored, or when the device's SetAllForwards itself returns null.
            return (Devices?[szDevice] as CGenericDevice)?.SetAllForwards(fwdToDelete, fwdToSet);
        }

        public virtual int QueryAgentState(string szDevice)
        {
            CGenericDevice device = Devices?[szDevice] as CGenericDevice;
            // -1 stands for an unmonitored number; any other value is the device's own answer.
            return device == null ? -1 : device.QueryAgentState();
        }

        /// <summary>The monitor's device of that number, null when it has none.</summary>
        public virtual object getDeviceByNumber(string deviceNumber)
        {
            // The entry is returned as stored, without the CGenericDevice check that the request
            // methods apply.
            return deviceNumber == null ? null : Devices?[deviceNumber];
        }

        /// <summary>A monitor that keeps no requests has none.</summary>
        public virtual object findDeviceRequestObject(long requestId)
        {
            return null;
        }

        /// <summary>Calls a number from a device that may not be monitored yet (a monitor type opens the call its own way).</summary>
        public virtual EError OpenMakeCall(string device, string szTo)
        {
            // In this base form an unmonitored device gets Error_Missing_Device from MakeCall,
            // exactly as a direct MakeCall would.
            return MakeCall(device, szTo);
        }

        public EMonitorType MonitorType
        {
            get { return m_monitorType; }
            set { m_monitorType = value; }
        }

        public virtual EError AlternateCall(string szActiveCall, string szActiveDev, string szHeldCall, string szHeldDev)
        {
            // Only the active side's device is asked; szHeldDev is not consulted.
            return onDevice(szActiveDev, device => device.AlternateCall(szActiveCall, szHeldCall));
        }

        public virtual EError AlternateCallActive(string szDevice)
        {
            return onDevice(szDevice, device => device.AlternateCallActive());
        }

        /// <summary>Answers a call ringing at the device during another call.</summary>
        public virtual EError AcceptOfferingCall(string szCall, string szDevice)
        {
            // This is identical to AnswerCall with the same arguments.
            return onDevice(szDevice, device => device.AnswerCall(szCall));
        }

        /// <summary>Lets the offered call ring; still ringing after delay seconds, it is diverted to szForwardNumber.</summary>
        public virtual EError AcceptOfferingCallWithForwardInfo(string szCall, string szDevice, string szForwardNumber, int delay)
        {
            return onDevice(szDevice, device =>
            {
                // The delay is started and not awaited, so the lambda returns at once. After delay
                // seconds (e.g. 15 gives 15 s later), the continuation runs on a pool thread; by
                // then the client already has its answer, and the divert's result is reported
                // nowhere.
                System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(delay)).ContinueWith(_ =>
                {
                    // The divert happens only if a connection with that id is still in
                    // device.m_Delivered. If it has left that list in the meantime, nothing is
                    // done.
                    if (device.m_Delivered.Exists(c => c.m_connectionId == szCall))
                    {
                        device.DivertCall(szCall, szForwardNumber);
                    }
                });
                // None here means the divert was scheduled, not that it happened.
                return EError.None;
            });
        }

        public virtual EError Bis(string szDevice)
        {
            return onDevice(szDevice, device => device.Bis());
        }

        public virtual string GetBisNumber(string szDevice)
        {
            return (Devices?[szDevice] as CGenericDevice)?.GetBisNumber();
        }

        public virtual EError CallbackConnection(string szCall, string szDevice)
        {
            return onDevice(szDevice, device => device.CallbackConnection(szCall));
        }

        public virtual EError CallbackConnectionActive(string szDevice)
        {
            return onDevice(szDevice, device => device.CallbackConnectionActive());
        }

        /// <summary>Asks the PBX for the device's forwarding again (QueryDevice feature 2); the answer updates its forwarding.</summary>
        public virtual EError ForwardUpdate(string szDevice)
        {
            long id = 0;
            // The request id that the device writes into id is dropped; the caller gets only the
            // error code.
            return onDevice(szDevice, device => device.QueryDevice(2, ref id));
        }

        public virtual string GetDevicevmNumber(string szDevice)
        {
            // The value is read straight from the device's field; it is null for an unknown
            // number.
            return (Devices?[szDevice] as CGenericDevice)?.m_vmNumber;
        }

        /// <summary>The action to run on the device's call (CGenericConnection.m_NextActionCall), as the client sets it.</summary>
        public virtual EError SetNextActionCall(string szCall, string szDevice, string szAction)
        {
            // The two failures are told apart. An unmonitored number gives Error_Missing_Device,
            // while a call id the device does not hold makes the cast yield null and gives
            // ErrorConnectionCTIid.
            return onDevice(szDevice, device => setNextAction(device.p_genericConnections[szCall] as CGenericConnection, szAction));
        }

        public virtual EError SetNextActionCallActive(string szDevice, string szAction)
        {
            // A device with no active connection also gives ErrorConnectionCTIid.
            return onDevice(szDevice, device => setNextAction(device.p_genericActiveConnection, szAction));
        }

        public virtual string GetNextActionCall(string szCall, string szDevice)
        {
            // The result is null when the device, the connection or the action is missing, so a
            // null answer does not say which one.
            return ((Devices?[szDevice] as CGenericDevice)?.p_genericConnections[szCall] as CGenericConnection)?.m_NextActionCall;
        }

        public virtual string GetNextActionCallActive(string szDevice)
        {
            return (Devices?[szDevice] as CGenericDevice)?.p_genericActiveConnection?.m_NextActionCall;
        }

        /// <summary>
        /// Both setters share this method; it only stores the text on the connection and does not
        /// run it.
        /// </summary>
        private static EError setNextAction(CGenericConnection connection, string szAction)
        {
            if (connection == null)
            {
                return EError.ErrorConnectionCTIid;
            }

            connection.m_NextActionCall = szAction;
            return EError.None;
        }

        /// <summary>Starts the intercom groups' devices (a monitor type that has intercoms does).</summary>
        public virtual void AutoStartDevicesForIntercomGroup()
        {
        }

        #region monitoring

        /// <summary>Monitors the device: it joins the monitor's devices, is bound to its PBX link and asks the PBX to monitor it.</summary>
        public virtual EError StartMonitor(IGenericDevice genericDevice)
        {
            // Only a CGenericDevice can be monitored; any other IGenericDevice, or null, gives
            // Error_Missing_Device.
            CGenericDevice device = genericDevice as CGenericDevice;
            if (device == null)
            {
                return EError.Error_Missing_Device;
            }

            // The device joins Devices before StartMonitor(true) is called. That call's outcome is
            // not checked, so None is returned once it has been made.
            Devices.Add(device);
            device.StartMonitor(true);
            return EError.None;
        }

        /// <summary>Asks the PBX to monitor a device of the monitor's list (it is not bound again).</summary>
        public virtual EError StartMonitorOnly(IGenericDevice genericDevice)
        {
            // Unlike StartMonitor, this does not add the device to Devices, so the device must
            // already be there to be found by the request methods.
            CGenericDevice device = genericDevice as CGenericDevice;
            if (device == null)
            {
                return EError.Error_Missing_Device;
            }

            device.StartMonitor(true);
            return EError.None;
        }

        /// <summary>Monitors a device at the start (restore or auto-start), on the given PBX link when one is named.</summary>
        public virtual EError StartAdminMonitor(IGenericDevice genericDevice, string pbxLinkGuid)
        {
            CGenericDevice device = genericDevice as CGenericDevice;
            if (device == null)
            {
                return EError.Error_Missing_Device;
            }

            // A named link must match the device's m_cpNumber; otherwise the device is left
            // unmonitored and a plain Error is returned. A null or empty link means no check, e.g.
            // "" monitors the device whatever its m_cpNumber.
            if (!string.IsNullOrEmpty(pbxLinkGuid) && device.m_cpNumber != pbxLinkGuid)
            {
                return EError.Error;
            }

            // This goes through StartMonitor, so the device is also added to Devices.
            return StartMonitor(device);
        }

        /// <summary>Monitors the user's device, created for the monitor when it has none of that number.</summary>
        public virtual EError WebStartCTIMonitorUserOneDevice(CContact user, CDevice dbDevice)
        {
            // An existing device of that number is reused as is; user and dbDevice then serve only
            // to create a device that is missing.
            IGenericDevice device = Devices[dbDevice.Number] as IGenericDevice;
            if (device == null)
            {
                // Each created device gets its own CGenericApplication, tied to this monitor and
                // its event provider and passed by ref to createDevice.
                CGenericApplication application = new CGenericApplication(this, m_genericEventProvider);
                device = Devices.createDevice(user, dbDevice, m_domain, ref application);
            }

            return StartMonitor(device);
        }

        /// <summary>Monitors the domain's device of that number for an application, created for the monitor when it has none.</summary>
        public virtual EError WebStartCTIMonitor(string szApp, string szDevice)
        {
            IGenericDevice device = Devices[szDevice] as IGenericDevice;
            if (device == null)
            {
                CGenericApplication application = new CGenericApplication(this, m_genericEventProvider);
                // A device created here is of type Sip and is not tied to a user.
                device = Devices.createDevice(szDevice, m_domain, EServiceDeviceType.Sip, ref application);
            }

            // This check also covers a device that was already in the list: a device without
            // m_CDevice is removed under that number and is not monitored.
            if (((CGenericDevice)device).m_CDevice == null)
            {
                Devices.Remove(szDevice);
                return EError.Error_Missing_Device;
            }

            return StartMonitor(device);
        }

        public virtual EError WebStartCTIMonitor(string szApp, string szDevice, string szIpClient, int iPort, int iAlertType)
        {
            // The client's address, port and alert type are not used; only szDevice counts.
            return WebStartCTIMonitor(szApp, szDevice);
        }

        public virtual EError StopMonitor(IGenericDevice genericDevice)
        {
            CGenericDevice device = genericDevice as CGenericDevice;
            if (device == null)
            {
                return EError.Error_Missing_Device;
            }

            // The device stops being monitored before it leaves Devices, and it is removed under
            // its own number, m_Device.
            device.StopMonitor();
            Devices.Remove(device.m_Device);
            return EError.None;
        }

        public virtual EError StopMonitor(string genericDevice)
        {
            // An unknown number becomes null and so gives Error_Missing_Device, with no warning
            // logged.
            return StopMonitor(Devices?[genericDevice] as IGenericDevice);
        }

        public virtual EError WebStopCTIMonitor(string szApp, string szDevice)
        {
            return StopMonitor(szDevice);
        }

        public virtual EError WebStopVTIMonitor(string szApp, string szDevice, string szIpClient, int iPort)
        {
            return StopMonitor(szDevice);
        }

        /// <summary>The device forgets its calls and is monitored again.</summary>
        public virtual EError ResetMonitor(IGenericDevice genericDevice)
        {
            CGenericDevice device = genericDevice as CGenericDevice;
            if (device == null)
            {
                return EError.Error_Missing_Device;
            }

            // The device stays in Devices; only the device's own state is reset.
            device.ResetMonitor();
            return EError.None;
        }

        public virtual EError WebResetDeviceMonitor(string szDevice)
        {
            return ResetMonitor(Devices?[szDevice] as IGenericDevice);
        }

        /// <summary>The user's device whose guid is the token, and its user; null when no user of the domain has it.</summary>
        private CDevice deviceByToken(string tokenGuid, out CContact user)
        {
            // All contacts are read from the database and filtered in memory. The first contact of
            // this monitor's domain that holds a device whose Guid equals the token is chosen.
            user = CContext.Database.Queryable<CContact>().ToList()
                .FirstOrDefault(contact => contact.DomainGuid == m_domain?.Guid && contact.Devices != null && contact.Devices.Any(d => d.Guid == tokenGuid));
            // First cannot fail here, because the chosen user was picked for holding such a
            // device; when no user matches, the result is null.
            return user?.Devices.First(d => d.Guid == tokenGuid);
        }

        public virtual EError WebStartCTIMonitorByToken(string szApp, string tokenGuid)
        {
            CContact user;
            CDevice device = deviceByToken(tokenGuid, out user);
            // A user's device that the monitor does not have yet is created, as in
            // WebStartCTIMonitorUserOneDevice.
            return device == null ? EError.Error_Missing_Device : WebStartCTIMonitorUserOneDevice(user, device);
        }

        public virtual EError WebStopCTIMonitorByToken(string szApp, string tokenGuid)
        {
            CContact user;
            CDevice device = deviceByToken(tokenGuid, out user);
            // Stopping and resetting go by the device's number, so the monitor's own entry of that
            // number is the one affected.
            return device == null ? EError.Error_Missing_Device : WebStopCTIMonitor(szApp, device.Number);
        }

        public virtual EError WebResetCTIMonitorByToken(string szApp, string tokenGuid)
        {
            CContact user;
            CDevice device = deviceByToken(tokenGuid, out user);
            return device == null ? EError.Error_Missing_Device : WebResetDeviceMonitor(device.Number);
        }

        #endregion
    }
}
