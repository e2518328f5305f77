using System.Linq;
using TWS_Constants;

namespace Telvirex.TWS.GenericClass {
   /// <summary>
   /// This class define a command that can be sent to the Lite/Server from an Extension or a user console.
   /// </summary>
   public class TWS_Command {
      public TWS_ServerCommand m_Cmd;
      public string[] m_Param;

      /// <summary>
      /// Private constructor, and m_Param starts as five null entries.
      /// </summary>
      private TWS_Command() {
         m_Param = new string[5];
      }
   }
}
