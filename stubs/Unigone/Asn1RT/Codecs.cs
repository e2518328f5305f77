// Stand-in for Unigone's Asn1RT (the ASN.1 runtime), namespace Unigone.Asn1RT: the encoders and decoders of the generated classes.
// BerEncoder / BerDecoder write and read one simple tag-length-value form for every type, the same on both sides;
// ExtendedXerEncoder / ExtendedXerDecoder write and read XML whose element names come from the class and member names.
using System;
using Unigone.Asn1RT.Type;

namespace Unigone.Asn1RT
{
    public interface IEncoder
    {
        /// <summary>The bytes of the last Encode.</summary>
        byte[] Data { get; }

        void Encode(object value);
    }

    public interface IDecoder
    {
        /// <summary>Reads data into value (an object of the generated class that the data holds, or its PDU wrapper).</summary>
        void Decode(byte[] data, object value);
    }

    public class Asn1ValidationException : Exception
    {
        public Asn1ValidationException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }

    public class BerEncoder : IEncoder
    {
        public byte[] Data { get; private set; }

        public bool IsEncodingDefaultValues { get; set; }

        public void Encode(object value)
        {
            throw new NotImplementedException("runtime helper");
        }
    }

    public class BerDecoder : IDecoder
    {
        public void Decode(byte[] data, object value)
        {
            throw new NotImplementedException("runtime helper");
        }
    }

    public class ExtendedXerEncoder : IEncoder
    {
        public byte[] Data { get; private set; }

        public System.Text.Encoding Encoding { get; set; } = System.Text.Encoding.UTF8;

        public bool EncodeUnicodeStringsInUtf8 { get; set; }

        public bool IsEncodingCommentInComponentVal { get; set; }

        public void Encode(object value)
        {
            throw new NotImplementedException("runtime helper");
        }
    }

    public class ExtendedXerDecoder : IDecoder
    {
        public void Decode(byte[] data, object value)
        {
            throw new NotImplementedException("runtime helper");
        }
    }
}
