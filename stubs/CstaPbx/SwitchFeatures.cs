// Stand-in for a PBX's CSTA computer link (see Program.cs): the switch's device features. A device's forwardings (ECMA-285
// ForwardingType: 0 immediate, 1 busy, 2 no answer ...) and message waiting light are kept per device; each change is reported to the
// monitors of the device as a device feature event. Digits a device sends on its connected call are recorded per device.
using System.Collections.Generic;
using System.Linq;

namespace CstaPbx
{
    /// <summary>A change of a device's feature: a forwarding (ForwardingType set) or its message waiting light.</summary>
    public class FeatureEvent : CallEvent
    {
        public string Device;
        public int? ForwardingType;
        public bool On;
        public string ForwardTo;
    }

    public partial class Switch
    {
        private readonly Dictionary<string, SortedDictionary<int, string>> m_forwards = new Dictionary<string, SortedDictionary<int, string>>();
        private readonly Dictionary<string, string> m_digits = new Dictionary<string, string>();

        /// <summary>Turns one forwarding of the device on (to a number) or off.</summary>
        public void SetForwarding(string device, int type, bool on, string to, List<Delivery> events)
        {
            lock (m_lock)
            {
                if (!m_forwards.TryGetValue(device, out SortedDictionary<int, string> forwards))
                {
                    m_forwards[device] = forwards = new SortedDictionary<int, string>();
                }

                if (on)
                {
                    forwards[type] = to;
                }
                else
                {
                    forwards.Remove(type);
                }

                Report(new FeatureEvent { Device = device, ForwardingType = type, On = on, ForwardTo = on ? to : null }, events);
            }
        }

        /// <summary>The device's forwardings that are on, by type.</summary>
        public List<KeyValuePair<int, string>> Forwardings(string device)
        {
            lock (m_lock)
            {
                return m_forwards.TryGetValue(device, out SortedDictionary<int, string> forwards) ? forwards.ToList() : new List<KeyValuePair<int, string>>();
            }
        }

        public void SetMessageWaiting(string device, bool on, List<Delivery> events)
        {
            lock (m_lock)
            {
                if (on) m_messageWaiting.Add(device); else m_messageWaiting.Remove(device);
                Report(new FeatureEvent { Device = device, On = on }, events);
            }
        }

        /// <summary>The device sends digits on its connected call; false when it has no such call.</summary>
        public bool GenerateDigits(int callId, string device, string digits)
        {
            lock (m_lock)
            {
                if (Find(callId, device)?.State != ConnectionState.Connected)
                {
                    return false;
                }

                m_digits[device] = Digits(device) + digits;
                return true;
            }
        }

        /// <summary>The digits the device has sent on its calls.</summary>
        public string Digits(string device)
        {
            lock (m_lock)
            {
                return m_digits.TryGetValue(device, out string digits) ? digits : "";
            }
        }

        private void Report(FeatureEvent feature, List<Delivery> events)
        {
            foreach (KeyValuePair<int, Monitor> monitor in m_monitors.Where(m => m.Value.Device == feature.Device))
            {
                events.Add(new Delivery { Link = monitor.Value.Link, CrossRef = monitor.Key, Event = feature });
            }
        }
    }
}
