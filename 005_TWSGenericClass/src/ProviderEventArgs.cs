using System;
using TWS_Constants;

namespace Telvirex.TWS.GenericClass {
   /// <summary>
   /// This class is used to pass arguments during the event SendCmd
   /// </summary>
   public class ProviderEventArgs : System.EventArgs {
      /// <summary>
      /// Id del pbx
      /// </summary>
      public string Id;
      /// <summary>
      /// lgPdu is carried separately from the buffer's own length.
      /// </summary>
      public byte[] Pdu;
      public int lgPdu;
      public EPbxType m_pbxType;

      // Per SIP pbx añado l'IP
      public string Ip;

      // Per SIP pbx añado l'ID dell'utente che ha fatto la modifica (è il long id)
      public string LongId;

      // Per la Sip ora passo anche il Device
      public string Device;

      // SIP Updates
      public long SipInvokeId;

      // HTTP
      public Object objPDU;

      /// <summary>
      /// Fields that a constructor does not set keep their defaults: null, or 0 for SipInvokeId.
      /// </summary>
      public ProviderEventArgs(string id, EPbxType pbxType, string ip, byte[] Buff, int Lg) :
         base() {
         Id = id;
         m_pbxType = pbxType;
         Pdu = Buff;
         lgPdu = Lg;
         Ip = ip;
      }

      public ProviderEventArgs(string id, string longId, EPbxType pbxType, string ip, byte[] Buff, int Lg) : base() {
         Id = id;
         m_pbxType = pbxType;
         Pdu = Buff;
         lgPdu = Lg;
         Ip = ip;
         LongId = longId;
      }

      public ProviderEventArgs(string id, EPbxType pbxType, string ip, string device, long sipInvokeId, byte[] Buff, int Lg) : base() {
         Id = id;
         m_pbxType = pbxType;
         Pdu = Buff;
         lgPdu = Lg;
         Ip = ip;
         Device = device;
         SipInvokeId = sipInvokeId;
      }

      /// <summary>
      /// For HTTP, the id goes into SipInvokeId and the payload into objPDU, while Pdu stays null
      /// and lgPdu stays 0.
      /// </summary>
      public ProviderEventArgs(string id, EPbxType pbxType, string ip, string device, long httpId, Object obj) : base() {
         Id = id;
         m_pbxType = pbxType;
         Ip = ip;
         Device = device;
         SipInvokeId = httpId;
         objPDU = obj;
      }
   }
}
