using TWS_Constants;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>A link to a PBX (CProvider).</summary>
    public interface IGenericProvider
    {
        EPbxType m_pbxType { get; }
        /// <summary>The PBX link's id.</summary>
        string m_Id { get; }
        void Stop();
        void Restart();
    }
}
