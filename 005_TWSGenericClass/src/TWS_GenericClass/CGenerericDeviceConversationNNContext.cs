using TWS_Context;

namespace Telvirex.TWS.GenericClass
{
    public class CGenerericDeviceConversationContext
    {
        public CGenericDevice m_genericDevice;
        public CGenericConnection m_genericConnexion;

        /// <summary>
        /// Sert au transfert de contexte dans le systeme d'envoi de messages vers les conversations concernées
        /// </summary>
        /// <param name="genericDevice"></param>
        /// <param name="genericConnexion"></param>
        public CGenerericDeviceConversationContext(ref CGenericDevice genericDevice, ref CGenericConnection genericConnexion)
        {
            // Both parameters are taken by ref but only read. The caller's variables are never
            // reassigned here, and the fields simply take their current values.
            this.m_genericDevice = genericDevice;
            this.m_genericConnexion = genericConnexion;
        }
    }
}
