// Stand-in for Unigone's Asn1RT (the ASN.1 runtime), namespace Unigone.Asn1RT: the encoder and decoder interfaces, the decoders'
// exception, and what the codecs (BerCodec.cs, XerCodec.cs) share: how a value is seen (a scalar of some kind, an open type, a list
// or a constructed value made of its members) and how a class is found again from the name that an encoding carries.
// Asn1ValidationException.ErrorCode of the decoders: 1 malformed data (a bad tag or length, XML that is not well-formed),
// 2 an unknown member (a tag number or element name that the class does not have), 3 an unknown or unfitting class name,
// 4 a bad value (a primitive's content or text).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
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

    internal enum ValueKind
    {
        Octets,
        Text,
        Boolean,
        Integer,
        Arcs,
        Null,
        Bits,
        Open,
        List,
        Constructed
    }

    /// <summary>How the codecs see values. A scalar's canonical form: byte[] (Octets), string (Text), bool (Boolean), long (Integer),
    /// int[] (Arcs), null (Null), bool[] (Bits).</summary>
    internal static class Asn1Values
    {
        private static readonly ConcurrentDictionary<string, System.Type> s_types = new ConcurrentDictionary<string, System.Type>();

        public static ValueKind KindOf(System.Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(byte[]) || typeof(Asn1OctetStringType).IsAssignableFrom(type)) return ValueKind.Octets;
            if (type == typeof(string)) return ValueKind.Text;
            if (type == typeof(bool)) return ValueKind.Boolean;
            if (type.IsEnum || type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)) return ValueKind.Integer;
            if (type == typeof(int[]) || typeof(Asn1ObjectIdentifierType).IsAssignableFrom(type)) return ValueKind.Arcs;
            if (typeof(Asn1NullType).IsAssignableFrom(type)) return ValueKind.Null;
            if (typeof(Asn1BitStringType).IsAssignableFrom(type)) return ValueKind.Bits;
            if (typeof(Asn1OpenType).IsAssignableFrom(type)) return ValueKind.Open;
            System.Type primitive = PrimitiveArgument(type);
            if (primitive != null) return KindOf(primitive);
            if (typeof(ISequenceOf).IsAssignableFrom(type) || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>))) return ValueKind.List;
            return ValueKind.Constructed;
        }

        public static bool IsScalar(ValueKind kind)
        {
            return kind != ValueKind.Open && kind != ValueKind.List && kind != ValueKind.Constructed;
        }

        /// <summary>T of an Asn1PrimitiveType&lt;T&gt; class, else null.</summary>
        private static System.Type PrimitiveArgument(System.Type type)
        {
            for (System.Type t = type; t != null; t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Asn1PrimitiveType<>)) return t.GetGenericArguments()[0];
            }

            return null;
        }

        /// <summary>A scalar value in its canonical form.</summary>
        public static object Get(object value)
        {
            switch (value)
            {
                case Asn1OctetStringType octets: return octets.ByteArrayValue ?? new byte[0];
                case Asn1ObjectIdentifierType oid: return oid.IntArrayValue ?? new int[0];
                case Asn1NullType _: return null;
                case Asn1BitStringType bits: return bits.Bits ?? new bool[0];
                case Asn1Type asn1:
                    System.Type primitive = PrimitiveArgument(asn1.GetType());
                    return Get(typeof(Asn1PrimitiveType<>).MakeGenericType(primitive).GetProperty("Value").GetValue(asn1));
                case Enum e: return Convert.ToInt64(e);
                case int _:
                case short _:
                case byte _: return Convert.ToInt64(value);
                default: return value;
            }
        }

        /// <summary>A new value of type made from a scalar in its canonical form.</summary>
        public static object Make(System.Type type, object scalar)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum) return Enum.ToObject(type, (long)scalar);
            if (!typeof(Asn1Type).IsAssignableFrom(type)) return type.IsValueType ? Convert.ChangeType(scalar, type) : scalar;
            object value = New(type);
            Set(value, scalar);
            return value;
        }

        /// <summary>Sets a scalar Asn1Type value from a scalar in its canonical form.</summary>
        public static void Set(object value, object scalar)
        {
            switch (value)
            {
                case Asn1OctetStringType octets: octets.ByteArrayValue = (byte[])scalar; break;
                case Asn1ObjectIdentifierType oid: oid.IntArrayValue = (int[])scalar; break;
                case Asn1NullType nul: nul.SetValue(); break;
                case Asn1BitStringType bits: bits.Bits = (bool[])scalar; break;
                default:
                    System.Type primitive = PrimitiveArgument(value.GetType());
                    typeof(Asn1PrimitiveType<>).MakeGenericType(primitive).GetProperty("Value").SetValue(value, Convert.ChangeType(scalar, primitive));
                    break;
            }
        }

        /// <summary>Whether a member's value is encoded: C# value types always, others when not empty.</summary>
        public static bool IsPresent(object value)
        {
            return value != null && (value is ValueType || !Asn1Type.IsEmptyValue(value));
        }

        /// <summary>The elements of a list value (an Asn1SequenceOf or a List) and their declared class.</summary>
        public static IList ListOf(object value, out System.Type elementType)
        {
            if (value is ISequenceOf sequence)
            {
                elementType = sequence.ElementType;
                return sequence.Items;
            }

            elementType = value.GetType().GetGenericArguments()[0];
            return (IList)value;
        }

        public static object New(System.Type type)
        {
            try
            {
                return Activator.CreateInstance(type);
            }
            catch (Exception e)
            {
                throw new Asn1ValidationException(3, $"cannot create a {type.Name}: {e.Message}");
            }
        }

        /// <summary>The class that an encoding names (its full name), checked against the member's declared class.</summary>
        public static System.Type FindType(string fullName, System.Type declared)
        {
            System.Type type = s_types.GetOrAdd(fullName, name => AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null));
            if (type == null)
            {
                s_types.TryRemove(fullName, out type);
                throw new Asn1ValidationException(3, $"unknown class {fullName}");
            }

            if (!declared.IsAssignableFrom(type))
            {
                throw new Asn1ValidationException(3, $"a {fullName} is not a {declared.Name}");
            }

            return type;
        }
    }
}
