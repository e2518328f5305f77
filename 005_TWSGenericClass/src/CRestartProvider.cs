using System.Threading;
using TWS_Constants;
using TWS_Context;

namespace Telvirex.TWS.GenericClass {
   /// <summary>
   /// This class is used to Restart a GenericProvider in a background thread and protect the main thread of the Alarm Server
   /// </summary>
   public class CRestartProvider {
      private IGenericProvider m_refGenericProvider;
      private Thread m_Thread;

      /// <summary>
      /// Create an instance of the Restart Class
      /// </summary>
      /// <param name="cp">The GenericProvider we want to Restart</param>
      public CRestartProvider(IGenericProvider cp) {
         m_refGenericProvider = cp;
      }

      /// <summary>
      /// Demand a Restart operation.  This operaiton runs in a separate thread.
      /// </summary>
      public void Restart() {
         // Each call starts a new thread and replaces m_Thread, so Shutdown reaches only the most
         // recent one.
         m_Thread = new Thread(RestartThread);
         // Background, so a pending restart never keeps the process alive at exit.
         m_Thread.IsBackground = true;
         m_Thread.Start();
      }

      /// <summary>
      /// This Traqm is used to asynchronously Restart the GnericProvider
      /// </summary>
      public void RestartThread() {
         // Start the restart for this pbx
         // if SIP pbx, then just refresh the SipServer
         if (m_refGenericProvider.m_pbxType == EPbxType.SIP) {
            // SIP providers are not stopped here; instead the SIP server is signalled to refresh
            // this provider's id.
            CContext.Controllers.Update.SignalUpdate(EUpdateWhat.SIP_SERVER, m_refGenericProvider.m_Id, true);
         } else lock (m_refGenericProvider) { // one restart of a link at a time: one's Stop closed the socket under another's Connect
            // Stop runs before Restart, and both run inside the lock on the provider object
            // itself.
            m_refGenericProvider.Stop();
            m_refGenericProvider.Restart();
         }
      }

      /// <summary>
      /// Stop the Restart thread if it is running
      /// </summary>
      public void Shutdown() {
         if (m_Thread != null) {
            m_Thread.Abort();
            // Waits at most 5000 ms for the aborted thread to end before dropping the reference.
            m_Thread.Join(5000);
            m_Thread = null;
         }
      }
   }
}
