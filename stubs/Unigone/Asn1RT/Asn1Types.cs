// Stand-in for Unigone's Asn1RT (the ASN.1 runtime), namespace Unigone.Asn1RT.Type: the value classes that the generated CSTA classes
// are made of. A constructed value (SEQUENCE, SET, CHOICE) is a class whose public properties are its members; a member is present
// when it is not empty, so HasX() / IsX() of the generated classes are !X.IsEmpty() (a C# value-type member at its default value does not
// make its container non-empty, so an eager CHOICE alternative holding only an int stays absent until set). SetValue(other) copies
// another value into this one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Unigone.Asn1RT.Type
{
    public class Asn1Type
    {
        /// <summary>The value as text (a primitive's value, or the hex of an octet string).</summary>
        public virtual string PrintableValue { get; set; }

        /// <summary>The members of a constructed value, in their declaration order (public read/write instance properties).</summary>
        public IEnumerable<PropertyInfo> Members()
        {
            return MembersOf(GetType());
        }

        /// <summary>The members of a class (an Asn1Type or a plain class), as Members() gives them.</summary>
        public static IEnumerable<PropertyInfo> MembersOf(System.Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.Name != nameof(PrintableValue)
                            && !p.IsDefined(typeof(NotEncodedAttribute), true))
                .OrderBy(p => p.MetadataToken);
        }

        /// <summary>True when no member holds a value.</summary>
        /// <summary>Set by the decoders on a value they read: a value that was there is present even with no member.</summary>
        internal bool m_present;

        public virtual bool IsEmpty()
        {
            if (m_present || (PrintableValue != null && GetType() == typeof(Asn1Type)))
            {
                return false;
            }

            return Members().All(p => IsEmptyValue(p.GetValue(this)));
        }

        public static bool IsEmptyValue(object value)
        {
            switch (value)
            {
                case null: return true;
                case Asn1Type asn1: return asn1.IsEmpty();
                case string s: return false;
                case Array a: return false;
                case IList list: return list.Count == 0;
                case ValueType v: return v.Equals(Activator.CreateInstance(v.GetType()));
                default: return MembersOf(value.GetType()).All(p => IsEmptyValue(p.GetValue(value)));
            }
        }

        /// <summary>Copies another value of the same type into this one (a deep copy).</summary>
        public virtual void SetValue(object value)
        {
            if (value == null || value.GetType() != GetType())
            {
                throw new ArgumentException($"{GetType().Name}.SetValue: a {value?.GetType().Name ?? "null"} is not a {GetType().Name}");
            }

            PrintableValue = ((Asn1Type)value).PrintableValue;
            foreach (PropertyInfo p in Members())
            {
                p.SetValue(this, CopyOf(p.GetValue(value)));
            }
        }

        public static object CopyOf(object value)
        {
            switch (value)
            {
                case Asn1Type asn1:
                    var copy = (Asn1Type)Activator.CreateInstance(asn1.GetType());
                    copy.SetValue(asn1);
                    copy.m_present = asn1.m_present;
                    return copy;
                case Array a: return a.Clone();
                case IList list:
                    var listCopy = (IList)Activator.CreateInstance(list.GetType());
                    foreach (object element in list)
                    {
                        listCopy.Add(CopyOf(element));
                    }

                    return listCopy;
                default: return value;
            }
        }

        /// <summary>Checks the value before it is encoded; the stand-in's values are always valid.</summary>
        public virtual void Validate()
        {
        }

        public override string ToString()
        {
            return PrintableValue ?? GetType().Name;
        }
    }

    /// <summary>Marks a property that is another view of a member (for example a byte[] view of an octet string): it is neither encoded
    /// nor copied.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NotEncodedAttribute : Attribute
    {
    }

    /// <summary>A primitive value (INTEGER, ENUMERATED, BOOLEAN, strings): Value is null until set.</summary>
    public class Asn1PrimitiveType<T> : Asn1Type
    {
        private T m_value;
        private bool m_set;

        public T Value
        {
            get { return m_value; }
            set { m_value = value; m_set = true; }
        }

        public override string PrintableValue
        {
            get { return m_set ? Convert.ToString(m_value, System.Globalization.CultureInfo.InvariantCulture) : null; }
            set { if (value != null) { Value = (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture); } }
        }

        public override bool IsEmpty()
        {
            return !m_set;
        }

        public override void SetValue(object value)
        {
            if (value is Asn1PrimitiveType<T> other)
            {
                m_value = other.m_value;
                m_set = other.m_set;
                return;
            }

            Value = (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class Asn1IntegerType : Asn1PrimitiveType<long>
    {
    }

    public class Asn1EnumeratedType : Asn1PrimitiveType<long>
    {
    }

    public class Asn1BooleanType : Asn1PrimitiveType<bool>
    {
    }

    public class Asn1StringType : Asn1PrimitiveType<string>
    {
        public string StringValue
        {
            get { return Value; }
            set { Value = value; }
        }
    }

    /// <summary>NULL: present once set.</summary>
    public class Asn1NullType : Asn1PrimitiveType<bool>
    {
        public void SetValue()
        {
            Value = true;
        }
    }

    public class Asn1ObjectIdentifierType : Asn1Type
    {
        public int[] IntArrayValue { get; set; }

        public override string PrintableValue
        {
            get { return IntArrayValue == null ? null : string.Join(".", IntArrayValue); }
            set { IntArrayValue = value?.Split('.').Select(int.Parse).ToArray(); }
        }

        public override void SetValue(object value)
        {
            IntArrayValue = value is Asn1ObjectIdentifierType other ? (int[])other.IntArrayValue?.Clone() : (int[])((int[])value).Clone();
        }
    }

    public class Asn1OctetStringType : Asn1Type
    {
        public byte[] ByteArrayValue { get; set; }

        public string HexStringValue
        {
            get { return ByteArrayValue == null ? null : Util.ByteArray.ByteArrayToHexString(ByteArrayValue); }
            set { ByteArrayValue = value == null ? null : Util.ByteArray.HexStringToByteArray(value); }
        }

        public override string PrintableValue
        {
            get { return HexStringValue; }
            set { HexStringValue = value; }
        }

        public override void SetValue(object value)
        {
            ByteArrayValue = value is Asn1OctetStringType other ? (byte[])other.ByteArrayValue?.Clone() : (byte[])((byte[])value).Clone();
        }
    }

    public class Asn1BitStringType : Asn1Type
    {
        public bool[] Bits { get; set; }

        public bool this[int bit]
        {
            get { return Bits != null && bit < Bits.Length && Bits[bit]; }
            set
            {
                var bits = Bits ?? new bool[0];
                if (bit >= bits.Length)
                {
                    Array.Resize(ref bits, bit + 1);
                }

                bits[bit] = value;
                Bits = bits;
            }
        }

        public override string PrintableValue
        {
            get { return Bits == null ? null : new string(Bits.Select(b => b ? '1' : '0').ToArray()); }
            set { Bits = value?.Select(c => c == '1').ToArray(); }
        }
    }

    /// <summary>An open type (ANY, an operation's argument or result, an EXTERNAL's single-ASN1-type): holds another value or its
    /// encoded bytes.</summary>
    public class Asn1OpenType : Asn1Type
    {
        public Asn1Type Value { get; set; }

        public byte[] Data { get; set; }

        public override bool IsEmpty()
        {
            return Value == null && Data == null;
        }

        public override void SetValue(object value)
        {
            switch (value)
            {
                case Asn1OpenType other:
                    Value = (Asn1Type)CopyOf(other.Value);
                    Data = (byte[])other.Data?.Clone();
                    break;
                case byte[] bytes:
                    Data = (byte[])bytes.Clone();
                    break;
                default:
                    Value = (Asn1Type)value;
                    break;
            }
        }
    }

    /// <summary>What the codecs see of a SEQUENCE OF: its elements and their declared class.</summary>
    internal interface ISequenceOf
    {
        IList Items { get; }

        System.Type ElementType { get; }
    }

    /// <summary>SEQUENCE OF / SET OF.</summary>
    public class Asn1SequenceOf<T> : Asn1Type, IEnumerable<T>, ISequenceOf where T : new()
    {
        IList ISequenceOf.Items => Elements;

        System.Type ISequenceOf.ElementType => typeof(T);

        public List<T> Elements { get; set; } = new List<T>();

        public int Count => Elements.Count;

        public T this[int index] => Elements[index];

        public T Get(int index)
        {
            return Elements[index];
        }

        /// <summary>A new element, not yet added (Add adds it).</summary>
        public T NewElement()
        {
            return new T();
        }

        public void Add(T element)
        {
            Elements.Add(element);
        }

        public override bool IsEmpty()
        {
            return Elements.Count == 0;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Elements.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Unigone.Asn1RT.Util
{
    public static class ByteArray
    {
        public static byte[] HexStringToByteArray(string hex)
        {
            hex = hex.Replace(" ", "");
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }

            return bytes;
        }

        public static string ByteArrayToHexString(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>The hex of the first length bytes (all when length is -1), separator (none when null) between bytes.</summary>
        public static string ByteArrayToHexString(byte[] bytes, string separator, int length)
        {
            if (bytes == null)
            {
                return string.Empty;
            }

            return BitConverter.ToString(bytes, 0, length < 0 ? bytes.Length : Math.Min(length, bytes.Length)).Replace("-", separator ?? "");
        }
    }

    public static class Tools
    {
        /// <summary>How many bytes a non-negative number takes, big-endian, without leading zero bytes (at least one).</summary>
        public static int nbBytesForPositiveNumber(long number)
        {
            int n = 1;
            while ((number >>= 8) != 0)
            {
                n++;
            }

            return n;
        }
    }
}
