// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: the sound device manager.
namespace pjsip
{
    public class AudDevManager
    {
        /// <summary>Runs the conference bridge without a sound device: the stand-in never has one, its bridge keeps its own clock.</summary>
        public void setNullDev()
        {
        }
    }
}
