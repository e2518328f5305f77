namespace PlugIn
{
    /// <summary>Command "PlayEofEvent": the file played on a call has ended (or a digit stopped it).</summary>
    public class PlayEofEventResp : ModuleCommandResp
    {
        public string cid { get; set; }

        public string FileName { get; set; }

        public string DeviceNumber { get; set; }
    }
}
