using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using TWS_Constants;
using TWS_Logger;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>The monitor's background work: the call logs and call speakers of ended conversations are saved in order on their
    /// own threads (startCallLogThread, startSpeakerUpdateThread), the watchdog asks each device with calls to check them at the
    /// PBX every audit period, and Shutdown stops the monitor, its devices and its PBX links.</summary>
    public partial class CGenericMonitor
    {
        private readonly BlockingCollection<CGenericConnection> m_callLogQueue = new BlockingCollection<CGenericConnection>();
        private readonly BlockingCollection<Action> m_speakerUpdateQueue = new BlockingCollection<Action>();
        private Thread m_callLogThread;
        private Thread m_speakerUpdateThread;
        private Thread m_watchDogCallThread;

        /// <summary>The conversation's call log is saved by the call-log thread.</summary>
        public void addConversationInCallLogQueue(CGenericConnection genericConnexion)
        {
            m_callLogQueue.Add(genericConnexion);
        }

        /// <summary>The conversation's speakers (its parties' contact cards) are put in its call log by the speaker thread.</summary>
        public void addConversationInSpeakerUpdateQueue(ref CGenericDevice genericDevice, ref CGenericConnection genericConnexion)
        {
            CGenericDevice device = genericDevice;
            CGenericConnection connection = genericConnexion;
            m_speakerUpdateQueue.Add(() =>
            {
                device.updateConversationSpeakers(connection);
                device.updateConverssationCallLog(connection);
            });
        }

        /// <summary>The queue call's speakers are put in its call log by the speaker thread.</summary>
        public void addQueueConversationInSpeakerUpdateQueue(ref CGenericDevice genericDevice, ref CGenericConnection genericConnexion)
        {
            CGenericConnection connection = genericConnexion;
            m_speakerUpdateQueue.Add(() => CGenericConnection.updateQueueSpeakerInfo(connection));
        }

        public void startCallLogThread()
        {
            m_callLogThread = startQueueThread(m_callLogThread, "CallLog", () =>
            {
                foreach (CGenericConnection connection in m_callLogQueue.GetConsumingEnumerable())
                {
                    try
                    {
                        CGenericConnection.save(connection, true);
                    }
                    catch (Exception ex)
                    {
                        writeException(ex, "CallLogThread");
                    }
                }
            });
        }

        public void startSpeakerUpdateThread()
        {
            m_speakerUpdateThread = startQueueThread(m_speakerUpdateThread, "SpeakerUpdate", () =>
            {
                foreach (Action update in m_speakerUpdateQueue.GetConsumingEnumerable())
                {
                    try
                    {
                        update();
                    }
                    catch (Exception ex)
                    {
                        writeException(ex, "SpeakerUpdateThread");
                    }
                }
            });
        }

        /// <summary>Every audit period (m_AuditTimer ms, 60 s when unset), each device with calls checks them at the PBX (WatchDogCall).</summary>
        public void StartWatchDogCallThread()
        {
            m_watchDogCallThread = startQueueThread(m_watchDogCallThread, "WatchDogCall", () =>
            {
                while (m_Status != EServerStatus.Disconnected)
                {
                    Thread.Sleep(m_AuditTimer > 0 ? m_AuditTimer : 60000);
                    foreach (CGenericDevice device in Devices.Values.OfType<CGenericDevice>().Where(d => d.p_genericConnections.Count > 0).ToArray())
                    {
                        try
                        {
                            device.WatchDogCall();
                        }
                        catch (Exception ex)
                        {
                            writeException(ex, "WatchDogCall(" + device.m_Device + ")");
                        }
                    }
                }
            });
        }

        private Thread startQueueThread(Thread thread, string name, ThreadStart work)
        {
            if (thread != null && thread.IsAlive)
            {
                return thread;
            }

            thread = new Thread(work) { IsBackground = true, Name = name + " " + m_domain?.Name };
            thread.Start();
            return thread;
        }

        /// <summary>Starts the virtual SIP phone of the monitored device; the register thread keeps it registered.</summary>
        public EError WebRegisterVirtualSip(string szApp, string szDevice)
        {
            return onDevice(szDevice, device =>
            {
                lock (virtualSipDevice)
                {
                    if (!virtualSipDevice.Contains(szDevice))
                    {
                        virtualSipDevice.Add(szDevice);
                    }
                }

                return device.StartVirtualSipDevice(device) ? EError.None : EError.ErrorFunctionFailed;
            });
        }

        public EError WebUnRegisterVirtualSip(string szApp, string szDevice)
        {
            return onDevice(szDevice, device =>
            {
                lock (virtualSipDevice)
                {
                    virtualSipDevice.Remove(szDevice);
                }

                device.StopVirtualSipDevice(device);
                return EError.None;
            });
        }

        /// <summary>Stops the monitor: its devices are no longer monitored, its PBX links stop and its threads end.</summary>
        public void Shutdown()
        {
            m_Status = EServerStatus.Disconnected;
            foreach (CGenericDevice device in Devices?.Values.OfType<CGenericDevice>().ToArray() ?? new CGenericDevice[0])
            {
                device.StopMonitor();
            }

            foreach (CGenericProvider provider in genericProvider.Values.OfType<CGenericProvider>().ToArray())
            {
                provider.Shutdown();
            }

            m_callLogQueue.CompleteAdding();
            m_speakerUpdateQueue.CompleteAdding();
            m_thAudit?.Abort(); // the audit loop runs until its thread is aborted (the service's stop)
        }

        public virtual void writeException(Exception ex, string source)
        {
            CLogger.Error(ex, "({0})->" + source + "->Exception: {1}", m_domain?.Name, ex.Message);
        }

        public void writeException(Exception ex, string format, params object[] args)
        {
            writeException(ex, string.Format(format, args));
        }

        public void TraceException(Exception ex, string source)
        {
            writeException(ex, source);
        }
    }
}
