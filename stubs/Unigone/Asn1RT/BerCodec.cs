// Stand-in for Unigone's Asn1RT (the ASN.1 runtime), namespace Unigone.Asn1RT: the BER encoder and decoder of the generated classes.
// One simple tag-length-value form (BER's tags and definite lengths), the same for every class, read back with the class in hand:
// - The root value is written as its contents only (no tag of its own); the decoder knows the class it fills.
// - A present member (see Asn1Values.IsPresent) is a TLV tagged [n] (context class; constructed bit for constructed values) where n
//   is its position among Members() counted from 1, so ROS's Invoke, ReturnResult, ReturnError, Reject get BER's real tags A1..A4.
//   The alternatives of a class named ACSE_apdu are tagged [APPLICATION position] from 0 (aarq 60, aare 61 ...), as in ACSE, so
//   that the first byte tells an ACSE APDU (6x) from a ROS PDU.
// - A member whose value's class is not its declared class (ROS Invoke.Argument declared Asn1Type holding a MakeCallArgument) is
//   tagged [PRIVATE n]: its contents are a UTF8String with the class's full name, then a SEQUENCE with the value's contents;
//   it is written even when that value is empty (an empty SEQUENCE OF result), and read back as an empty value.
// - Contents: INTEGER / ENUMERATED / C# integers and enums two's complement, BOOLEAN one byte, NULL empty, strings UTF-8, octet
//   strings their bytes, BIT STRING a count of unused bits then the bits, OBJECT IDENTIFIER / int[] each arc in base 128,
//   a SEQUENCE OF one TLV [0] per element, an open type a UTF8String class name then a SEQUENCE (Value) or an OCTET STRING (Data),
//   a constructed value its present members in order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Unigone.Asn1RT.Type;

namespace Unigone.Asn1RT
{
    public class BerEncoder : IEncoder
    {
        public byte[] Data { get; private set; }

        /// <summary>Kept as set; C# value-type members are always encoded.</summary>
        public bool IsEncodingDefaultValues { get; set; }

        public void Encode(object value)
        {
            Data = Contents(value);
        }

        private static byte[] Contents(object value)
        {
            var output = new MemoryStream();
            switch (Asn1Values.KindOf(value.GetType()))
            {
                case ValueKind.Octets:
                    byte[] octets = (byte[])Asn1Values.Get(value);
                    output.Write(octets, 0, octets.Length);
                    break;
                case ValueKind.Text:
                    byte[] text = Encoding.UTF8.GetBytes((string)Asn1Values.Get(value));
                    output.Write(text, 0, text.Length);
                    break;
                case ValueKind.Boolean:
                    output.WriteByte((bool)Asn1Values.Get(value) ? (byte)0xFF : (byte)0);
                    break;
                case ValueKind.Integer:
                    WriteInteger(output, (long)Asn1Values.Get(value));
                    break;
                case ValueKind.Arcs:
                    foreach (int arc in (int[])Asn1Values.Get(value))
                    {
                        WriteBase128(output, arc);
                    }

                    break;
                case ValueKind.Null:
                    break;
                case ValueKind.Bits:
                    var bits = (bool[])Asn1Values.Get(value);
                    output.WriteByte((byte)((8 - bits.Length % 8) % 8));
                    for (int i = 0; i < bits.Length; i += 8)
                    {
                        output.WriteByte((byte)Enumerable.Range(0, 8).Sum(b => i + b < bits.Length && bits[i + b] ? 0x80 >> b : 0));
                    }

                    break;
                case ValueKind.Open:
                    var open = (Asn1OpenType)value;
                    if (open.Value != null)
                    {
                        WriteTlv(output, 0x00, false, 12, Encoding.UTF8.GetBytes(open.Value.GetType().FullName));
                        WriteTlv(output, 0x00, true, 16, Contents(open.Value));
                    }
                    else
                    {
                        WriteTlv(output, 0x00, false, 4, open.Data);
                    }

                    break;
                case ValueKind.List:
                    foreach (object element in Asn1Values.ListOf(value, out System.Type elementType))
                    {
                        if (element != null)
                        {
                            WriteMember(output, 0x80, 0, elementType, element);
                        }
                    }

                    break;
                default:
                    bool application = value.GetType().Name == "ACSE_apdu";
                    int number = application ? 0 : 1;
                    foreach (PropertyInfo member in Asn1Type.MembersOf(value.GetType()))
                    {
                        object memberValue = member.GetValue(value);
                        // a value set in a member declared of another class (an operation's result) is there even when empty (an idle
                        // device's snapshot: a SEQUENCE OF with no element), and is written with no content
                        if (Asn1Values.IsPresent(memberValue) || (memberValue != null && memberValue.GetType() != member.PropertyType))
                        {
                            WriteMember(output, application ? 0x40 : 0x80, number, member.PropertyType, memberValue);
                        }

                        number++;
                    }

                    break;
            }

            return output.ToArray();
        }

        private static void WriteMember(Stream output, int tagClass, int number, System.Type declared, object value)
        {
            if (value.GetType() != declared)
            {
                var polymorphic = new MemoryStream();
                WriteTlv(polymorphic, 0x00, false, 12, Encoding.UTF8.GetBytes(value.GetType().FullName));
                WriteTlv(polymorphic, 0x00, true, 16, Contents(value));
                WriteTlv(output, 0xC0, true, number, polymorphic.ToArray());
                return;
            }

            WriteTlv(output, tagClass, !Asn1Values.IsScalar(Asn1Values.KindOf(declared)), number, Contents(value));
        }

        private static void WriteTlv(Stream output, int tagClass, bool constructed, int number, byte[] contents)
        {
            int tag = tagClass | (constructed ? 0x20 : 0);
            if (number < 31)
            {
                output.WriteByte((byte)(tag | number));
            }
            else
            {
                output.WriteByte((byte)(tag | 0x1F));
                WriteBase128(output, number);
            }

            if (contents.Length < 0x80)
            {
                output.WriteByte((byte)contents.Length);
            }
            else
            {
                int size = Util.Tools.nbBytesForPositiveNumber(contents.Length);
                output.WriteByte((byte)(0x80 | size));
                for (int i = size - 1; i >= 0; i--)
                {
                    output.WriteByte((byte)(contents.Length >> (8 * i)));
                }
            }

            output.Write(contents, 0, contents.Length);
        }

        private static void WriteInteger(Stream output, long value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)value);
                value >>= 8;
            }
            while (!(value == 0 && (bytes[0] & 0x80) == 0) && !(value == -1 && (bytes[0] & 0x80) != 0));

            output.Write(bytes.ToArray(), 0, bytes.Count);
        }

        private static void WriteBase128(Stream output, int value)
        {
            for (int shift = 28; shift > 0; shift -= 7)
            {
                if (value >> shift != 0)
                {
                    output.WriteByte((byte)(0x80 | ((value >> shift) & 0x7F)));
                }
            }

            output.WriteByte((byte)(value & 0x7F));
        }
    }

    public class BerDecoder : IDecoder
    {
        public void Decode(byte[] data, object value)
        {
            try
            {
                Fill(value, data, 0, data.Length);
            }
            catch (Exception e) when (!(e is Asn1ValidationException))
            {
                throw new Asn1ValidationException(4, $"{value.GetType().Name}: {e.Message}");
            }
        }

        private struct Tlv
        {
            public int TagClass;
            public int Number;
            public int Offset;
            public int Length;
        }

        /// <summary>The TLVs that fill data[offset, offset + length).</summary>
        private static IEnumerable<Tlv> Tlvs(byte[] data, int offset, int length)
        {
            int end = offset + length;
            while (offset < end)
            {
                var tlv = new Tlv { TagClass = data[offset] & 0xC0, Number = data[offset] & 0x1F };
                offset++;
                if (tlv.Number == 0x1F)
                {
                    tlv.Number = 0;
                    do
                    {
                        Check(offset < end && tlv.Number < 0x1000000, "a tag");
                        tlv.Number = (tlv.Number << 7) | (data[offset] & 0x7F);
                    }
                    while ((data[offset++] & 0x80) != 0);
                }

                Check(offset < end, "a length");
                int size = data[offset++];
                if (size >= 0x80)
                {
                    int count = size & 0x7F;
                    Check(count >= 1 && count <= 3 && offset + count <= end, "a length");
                    size = 0;
                    for (int i = 0; i < count; i++)
                    {
                        size = (size << 8) | data[offset++];
                    }
                }

                Check(offset + size <= end, "contents");
                tlv.Offset = offset;
                tlv.Length = size;
                offset += size;
                yield return tlv;
            }
        }

        private static void Check(bool ok, string what)
        {
            if (!ok)
            {
                throw new Asn1ValidationException(1, $"BER: {what} runs past the end of the data");
            }
        }

        private static object Read(System.Type type, byte[] data, int offset, int length)
        {
            ValueKind kind = Asn1Values.KindOf(type);
            if (Asn1Values.IsScalar(kind))
            {
                return Asn1Values.Make(type, Scalar(kind, data, offset, length));
            }

            object value = Asn1Values.New(type);
            Fill(value, data, offset, length);
            return value;
        }

        private static object ReadMember(Tlv tlv, System.Type declared, byte[] data)
        {
            if (tlv.TagClass != 0xC0)
            {
                return Read(declared, data, tlv.Offset, tlv.Length);
            }

            Tlv[] named = Tlvs(data, tlv.Offset, tlv.Length).ToArray();
            if (named.Length != 2 || named[0].Number != 12)
            {
                throw new Asn1ValidationException(1, "BER: a polymorphic member without its class name");
            }

            System.Type type = Asn1Values.FindType(Encoding.UTF8.GetString(data, named[0].Offset, named[0].Length), declared);
            return Read(type, data, named[1].Offset, named[1].Length);
        }

        private static void Fill(object value, byte[] data, int offset, int length)
        {
            ValueKind kind = Asn1Values.KindOf(value.GetType());
            switch (kind)
            {
                case ValueKind.Open:
                    var open = (Asn1OpenType)value;
                    Tlv[] parts = Tlvs(data, offset, length).ToArray();
                    if (parts.Length == 2 && parts[0].Number == 12)
                    {
                        System.Type type = Asn1Values.FindType(Encoding.UTF8.GetString(data, parts[0].Offset, parts[0].Length), typeof(Asn1Type));
                        open.Value = (Asn1Type)Read(type, data, parts[1].Offset, parts[1].Length);
                    }
                    else if (parts.Length == 1 && parts[0].Number == 4)
                    {
                        open.Data = data.Skip(parts[0].Offset).Take(parts[0].Length).ToArray();
                    }
                    else
                    {
                        throw new Asn1ValidationException(2, "BER: an open type holds neither a value nor data");
                    }

                    break;
                case ValueKind.List:
                    IList list = Asn1Values.ListOf(value, out System.Type elementType);
                    foreach (Tlv tlv in Tlvs(data, offset, length))
                    {
                        list.Add(ReadMember(tlv, elementType, data));
                    }

                    break;
                case ValueKind.Constructed:
                    if (value is Asn1Type read)
                    {
                        read.m_present = true;
                    }

                    PropertyInfo[] members = Asn1Type.MembersOf(value.GetType()).ToArray();
                    int first = value.GetType().Name == "ACSE_apdu" ? 0 : 1;
                    foreach (Tlv tlv in Tlvs(data, offset, length))
                    {
                        int index = tlv.Number - first;
                        if (index < 0 || index >= members.Length)
                        {
                            throw new Asn1ValidationException(2, $"BER: {value.GetType().Name} has no member [{tlv.Number}]");
                        }

                        members[index].SetValue(value, ReadMember(tlv, members[index].PropertyType, data));
                    }

                    break;
                default:
                    Asn1Values.Set(value, Scalar(kind, data, offset, length));
                    break;
            }
        }

        private static object Scalar(ValueKind kind, byte[] data, int offset, int length)
        {
            switch (kind)
            {
                case ValueKind.Octets:
                    return data.Skip(offset).Take(length).ToArray();
                case ValueKind.Text:
                    return Encoding.UTF8.GetString(data, offset, length);
                case ValueKind.Boolean:
                    Valid(length == 1, "BOOLEAN");
                    return data[offset] != 0;
                case ValueKind.Integer:
                    Valid(length >= 1 && length <= 8, "INTEGER");
                    long integer = (data[offset] & 0x80) != 0 ? -1 : 0;
                    for (int i = 0; i < length; i++)
                    {
                        integer = (integer << 8) | data[offset + i];
                    }

                    return integer;
                case ValueKind.Arcs:
                    var arcs = new List<int>();
                    int arc = 0;
                    for (int i = 0; i < length; i++)
                    {
                        arc = (arc << 7) | (data[offset + i] & 0x7F);
                        if ((data[offset + i] & 0x80) == 0)
                        {
                            arcs.Add(arc);
                            arc = 0;
                        }
                    }

                    Valid(length == 0 || (data[offset + length - 1] & 0x80) == 0, "OBJECT IDENTIFIER");
                    return arcs.ToArray();
                case ValueKind.Null:
                    Valid(length == 0, "NULL");
                    return null;
                default:
                    Valid(length >= 1 && data[offset] < 8 && (length > 1 || data[offset] == 0), "BIT STRING");
                    var bits = new bool[(length - 1) * 8 - data[offset]];
                    for (int i = 0; i < bits.Length; i++)
                    {
                        bits[i] = (data[offset + 1 + i / 8] & (0x80 >> (i % 8))) != 0;
                    }

                    return bits;
            }
        }

        private static void Valid(bool ok, string what)
        {
            if (!ok)
            {
                throw new Asn1ValidationException(4, $"BER: a bad {what} value");
            }
        }
    }
}
