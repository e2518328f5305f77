using System;

namespace Telvirex.TWS.GenericClass {
   /// <summary>
   /// This class hold the definition of the Forward
   /// </summary>
   [Serializable]
   public class ForwardInfo {
      /// <summary>
      /// The class is Serializable, so renaming or retyping these fields changes the serialized
      /// form.
      /// </summary>
      public string Imm;
      public string ImmExt;
      public string ImmInt;
      public string NoAns;
      public string NoAnsExt;
      public string NoAnsInt;
      public string Busy;
      public string BusyExt;
      public string BusyInt;


   }
}
