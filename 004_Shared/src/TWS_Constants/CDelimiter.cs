namespace TWS_Constants
{
    /// <summary>Framing of the messages the server exchanges.</summary>
    public static class CDelimiter
    {
        /// <summary>Text encoding of the serialized events; UTF-16, the encoding the XML event text declares.</summary>
        public const string MsgEncoding = "utf-16";
    }
}
