namespace TWS_Constants
{
    /// <summary>Framing of the messages the server exchanges.</summary>
    public static class CDelimiter
    {
        /// <summary>Text encoding of the serialized events; UTF-16, the encoding the XML event text declares.</summary>
        public const string MsgEncoding = "utf-16";

        /// <summary>The byte that ends each message on the JSON sockets (the PJSIP command socket, the event service).</summary>
        public static readonly byte[] STATICDELIMITER = { 0 };
    }
}
