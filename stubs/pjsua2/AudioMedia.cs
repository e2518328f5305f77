// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip:
// a port of the conference bridge: startTransmit sends this port's audio to a sink port.
using System;

namespace pjsip
{
    public class AudioMedia : IDisposable
    {
        public void startTransmit(AudioMedia sink)
        {
            var bridge = Endpoint.Required.Bridge ?? throw new InvalidOperationException("pjsua2: the library is not started");
            bridge.Connect(this, sink);
        }

        public void stopTransmit(AudioMedia sink)
        {
            Endpoint.Current?.Bridge?.Disconnect(this, sink);
        }

        public virtual void Dispose()
        {
            Endpoint.Current?.Bridge?.Remove(this);
        }

        /// <summary>The port's next frame of 16-bit samples at the bridge's clock rate, or null for silence.</summary>
        internal virtual short[] GetFrame(int samples)
        {
            return null;
        }

        /// <summary>Takes the frame mixed from the ports that transmit to this one.</summary>
        internal virtual void PutFrame(short[] frame)
        {
        }
    }
}
