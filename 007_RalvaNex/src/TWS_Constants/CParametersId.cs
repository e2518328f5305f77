namespace TWS_Constants
{
    /// <summary>Parameters the rules read by id; Id is the stored parameter's name.</summary>
    public class CParametersId
    {
        public static readonly CParametersId ASTERISK_PLAY_RULES_IN_SOFTPHONE = new CParametersId("ASTERISK_PLAY_RULES_IN_SOFTPHONE");

        public string Id { get; }

        private CParametersId(string id)
        {
            Id = id;
        }
    }
}
