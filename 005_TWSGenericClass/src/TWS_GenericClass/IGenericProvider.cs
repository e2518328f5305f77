using TWS_Constants;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>A link to a PBX (CProvider).</summary>
    public interface IGenericProvider
    {
        EPbxType m_pbxType { get; }
        /// <summary>The PBX link's id.</summary>
        string m_Id { get; }
        string m_PbxVersion { get; }
        EProcoleSubType m_ProtocolSubType { get; }
        /// <summary>Where the PBX is.</summary>
        System.Net.IPEndPoint endPoint { get; }
        void Stop();
        void Restart();
    }
}
