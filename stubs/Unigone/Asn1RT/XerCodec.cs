// Stand-in for Unigone's Asn1RT (the ASN.1 runtime), namespace Unigone.Asn1RT: the extended XER encoder and decoder, which write and
// read CSTA XML the way ECMA-323 writes it:
// - The root element is the class name (<MakeCall>, <DeliveredEvent>), with the encoder's xmlns (if any) as its default namespace.
//   Data holds the XML declaration only when IsEncodingXMLDeclaration is set (the CTI's uaprovider puts its own in front).
// - A value the decoder read is present even when it has no member (an empty response such as <MakeCallResponse/>).
// - A present member (see Asn1Values.IsPresent) is a child element named after its property with the first letter lower-cased
//   (CallingDevice -> <callingDevice>). Primitives are text: integers in decimal, C# enums by their member name, booleans
//   true/false, octet strings and byte[] in hex, bit strings as 0/1 digits, object identifiers dotted, NULL an empty element.
// - A wrapper member, which only models ASN.1 structure, is inlined (its members are written straight into the element that holds
//   it): a property named Choice or Sequence (also with trailing '_'), or one whose class is a nested class whose name starts
//   with '_'. The decoder puts the child elements of an element into the shallowest of the element's class and its inlined
//   wrappers (breadth first) that declares all the names present; failing that, each child into the shallowest that declares it.
// - A SEQUENCE OF (or List) is one child element per element, named after the element class (first letter lower-cased).
// - A member whose value's class is not its declared class gets a type="<full class name>" attribute; an open type holds its Value
//   as a child element named after the value's class, with that attribute, or its Data as hex text.
// Decode(data, target): if the root element names target's class, target is filled; otherwise target is a PDU wrapper and the
// property, within three levels, whose class or own name has the root's name (<CSTAErrorCode> finds a property CSTAErrorCode of class
// ErrorCode) is created, set and filled. Namespaces are ignored.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Unigone.Asn1RT.Type;

namespace Unigone.Asn1RT
{
    public class ExtendedXerEncoder : IEncoder
    {
        public ExtendedXerEncoder()
        {
        }

        public ExtendedXerEncoder(string xmlns)
        {
            Xmlns = xmlns;
        }

        /// <summary>The default namespace written on the root element (none when null).</summary>
        public string Xmlns { get; set; }

        public byte[] Data { get; private set; }

        /// <summary>The encoding of Data's bytes.</summary>
        public System.Text.Encoding Encoding { get; set; } = System.Text.Encoding.UTF8;

        /// <summary>False: characters beyond ASCII are written as character references (&amp;#NNN;); true: as they are, in Encoding.</summary>
        public bool EncodeUnicodeStringsInUtf8 { get; set; }

        private readonly Dictionary<string, string> m_namespaces = new Dictionary<string, string>();

        /// <summary>Declares a namespace prefix on the root element (xmlns:prefix="uri").</summary>
        public void AddOverriddenNamespaceUri(string prefix, string uri)
        {
            m_namespaces[prefix] = uri;
        }

        /// <summary>Data starts with the XML declaration (version and Encoding's name).</summary>
        public bool IsEncodingXMLDeclaration { get; set; }

        /// <summary>Kept as set; the stand-in writes no comments.</summary>
        public bool IsEncodingCommentInComponentVal { get; set; }

        public void Encode(object value)
        {
            XNamespace ns = Xmlns ?? string.Empty;
            var root = new XElement(ns + value.GetType().Name);
            Write(root, value, ns);
            foreach (KeyValuePair<string, string> prefix in m_namespaces)
            {
                root.Add(new XAttribute(XNamespace.Xmlns + prefix.Key, prefix.Value));
            }
            string xml = root.ToString(SaveOptions.DisableFormatting);
            if (!EncodeUnicodeStringsInUtf8)
            {
                var ascii = new StringBuilder();
                for (int i = 0; i < xml.Length; i++)
                {
                    if (xml[i] < 0x80)
                    {
                        ascii.Append(xml[i]);
                    }
                    else
                    {
                        ascii.Append("&#").Append(char.ConvertToUtf32(xml, i)).Append(';');
                        i += char.IsHighSurrogate(xml[i]) ? 1 : 0;
                    }
                }

                xml = ascii.ToString();
            }

            if (IsEncodingXMLDeclaration)
            {
                xml = $"<?xml version=\"1.0\" encoding=\"{Encoding.WebName}\"?>" + xml;
            }

            Data = Encoding.GetBytes(xml);
        }

        private static void Write(XElement element, object value, XNamespace ns)
        {
            switch (Asn1Values.KindOf(value.GetType()))
            {
                case ValueKind.Open:
                    var open = (Asn1OpenType)value;
                    if (open.Value != null)
                    {
                        element.Add(Child(ns + open.Value.GetType().Name, typeof(Asn1Type), open.Value, ns));
                    }
                    else if (open.Data.Length > 0)
                    {
                        element.Value = Util.ByteArray.ByteArrayToHexString(open.Data);
                    }

                    break;
                case ValueKind.List:
                    foreach (object item in Asn1Values.ListOf(value, out System.Type elementType))
                    {
                        if (item != null)
                        {
                            element.Add(Child(ns + XerNames.Element(elementType.Name), elementType, item, ns));
                        }
                    }

                    break;
                case ValueKind.Constructed:
                    foreach (PropertyInfo member in Asn1Type.MembersOf(value.GetType()))
                    {
                        object memberValue = member.GetValue(value);
                        if (!Asn1Values.IsPresent(memberValue))
                        {
                            continue;
                        }

                        if (XerNames.IsWrapper(member))
                        {
                            Write(element, memberValue, ns);
                        }
                        else
                        {
                            element.Add(Child(ns + XerNames.Element(member.Name), member.PropertyType, memberValue, ns));
                        }
                    }

                    break;
                default:
                    string text = XerNames.Text(value);
                    if (text.Length > 0)
                    {
                        element.Value = text;
                    }

                    break;
            }
        }

        private static XElement Child(XName name, System.Type declared, object value, XNamespace ns)
        {
            var child = new XElement(name);
            if (value.GetType() != declared)
            {
                child.SetAttributeValue("type", value.GetType().FullName);
            }

            Write(child, value, ns);
            return child;
        }
    }

    public class ExtendedXerDecoder : IDecoder
    {
        private readonly Dictionary<string, string> m_properties = new Dictionary<string, string>();

        /// <summary>Kept as set; the decoder always ignores namespaces.</summary>
        public bool IsIgnoringNamespace { get; set; } = true;

        /// <summary>Kept as set (the decoder has no options that change what it reads).</summary>
        public void SetProperty(string name, string value)
        {
            m_properties[name] = value;
        }

        public void Decode(byte[] data, object value)
        {
            XElement root;
            try
            {
                root = XDocument.Load(new MemoryStream(data)).Root;
            }
            catch (XmlException e)
            {
                throw new Asn1ValidationException(1, $"XER: {e.Message}");
            }

            string name = root.Name.LocalName;
            try
            {
                if (string.Equals(value.GetType().Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    Fill(root, value);
                    return;
                }

                List<PropertyInfo> path = PathTo(value.GetType(), name, 3)
                    ?? throw new Asn1ValidationException(2, $"XER: a {value.GetType().Name} holds no {name}");
                object owner = value;
                foreach (PropertyInfo step in path.Take(path.Count - 1))
                {
                    object next = step.GetValue(owner) ?? Asn1Values.New(step.PropertyType);
                    step.SetValue(owner, next);
                    owner = next;
                }

                object target = Asn1Values.New(path.Last().PropertyType);
                Fill(root, target);
                path.Last().SetValue(owner, target);
            }
            catch (Exception e) when (!(e is Asn1ValidationException))
            {
                throw new Asn1ValidationException(4, $"XER: {name}: {e.Message}");
            }
        }

        /// <summary>The properties that lead from type to a property whose class or own name is name (depth first, at most depth + 1
        /// steps).</summary>
        private static List<PropertyInfo> PathTo(System.Type type, string name, int depth)
        {
            PropertyInfo[] members = Asn1Type.MembersOf(type).ToArray();
            PropertyInfo found = members.FirstOrDefault(p => string.Equals(p.PropertyType.Name, name, StringComparison.OrdinalIgnoreCase)
                                                             || string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (found != null)
            {
                return new List<PropertyInfo> { found };
            }

            foreach (PropertyInfo member in members.Where(p => depth > 0 && Asn1Values.KindOf(p.PropertyType) == ValueKind.Constructed))
            {
                List<PropertyInfo> path = PathTo(member.PropertyType, name, depth - 1);
                if (path != null)
                {
                    path.Insert(0, member);
                    return path;
                }
            }

            return null;
        }

        private static object Read(XElement element, System.Type declared)
        {
            XAttribute typeName = element.Attribute("type");
            System.Type type = typeName == null ? declared : Asn1Values.FindType(typeName.Value, declared);
            ValueKind kind = Asn1Values.KindOf(type);
            if (Asn1Values.IsScalar(kind))
            {
                return Asn1Values.Make(type, XerNames.Parse(type, kind, element.Value));
            }

            object value = Asn1Values.New(type);
            Fill(element, value);
            return value;
        }

        private static void Fill(XElement element, object value)
        {
            ValueKind kind = Asn1Values.KindOf(value.GetType());
            switch (kind)
            {
                case ValueKind.Open:
                    var open = (Asn1OpenType)value;
                    XElement held = element.Elements().FirstOrDefault();
                    if (held != null)
                    {
                        open.Value = (Asn1Type)Read(held, typeof(Asn1Type));
                    }
                    else
                    {
                        open.Data = (byte[])XerNames.Parse(typeof(byte[]), ValueKind.Octets, element.Value);
                    }

                    break;
                case ValueKind.List:
                    IList list = Asn1Values.ListOf(value, out System.Type elementType);
                    foreach (XElement item in element.Elements())
                    {
                        list.Add(Read(item, elementType));
                    }

                    break;
                case ValueKind.Constructed:
                    if (value is Asn1Type read)
                    {
                        read.m_present = true;
                    }

                    FillMembers(element, value);
                    break;
                default:
                    Asn1Values.Set(value, XerNames.Parse(value.GetType(), kind, element.Value));
                    break;
            }
        }

        /// <summary>A class and its inlined wrappers, breadth first, each with the element names it declares.</summary>
        private class Container
        {
            public Container Parent;
            public PropertyInfo Via;
            public object Value;
            public readonly Dictionary<string, PropertyInfo> Names = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);

            public object Resolve()
            {
                if (Value == null)
                {
                    object owner = Parent.Resolve();
                    Value = Via.GetValue(owner) ?? Asn1Values.New(Via.PropertyType);
                    Via.SetValue(owner, Value);
                }

                return Value;
            }
        }

        private static void FillMembers(XElement element, object value)
        {
            var containers = new List<Container> { new Container { Value = value } };
            var types = new List<System.Type> { value.GetType() };
            for (int i = 0; i < containers.Count && i < 16; i++)
            {
                foreach (PropertyInfo member in Asn1Type.MembersOf(types[i]))
                {
                    if (XerNames.IsWrapper(member))
                    {
                        containers.Add(new Container { Parent = containers[i], Via = member });
                        types.Add(member.PropertyType);
                    }
                    else
                    {
                        containers[i].Names[XerNames.Element(member.Name)] = member;
                    }
                }
            }

            List<XElement> children = element.Elements().ToList();
            Container all = containers.FirstOrDefault(c => children.All(child => c.Names.ContainsKey(child.Name.LocalName)));
            foreach (XElement child in children)
            {
                Container container = all ?? containers.FirstOrDefault(c => c.Names.ContainsKey(child.Name.LocalName))
                    ?? throw new Asn1ValidationException(2, $"XER: {value.GetType().Name} has no member <{child.Name.LocalName}>");
                PropertyInfo member = container.Names[child.Name.LocalName];
                member.SetValue(container.Resolve(), Read(child, member.PropertyType));
            }
        }
    }

    /// <summary>The names and texts that the XER encoder and decoder share.</summary>
    internal static class XerNames
    {
        public static string Element(string name)
        {
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }

        public static bool IsWrapper(PropertyInfo member)
        {
            string name = member.Name.TrimEnd('_');
            return Asn1Values.KindOf(member.PropertyType) == ValueKind.Constructed
                   && (name == "Choice" || name == "Sequence" || (member.PropertyType.IsNested && member.PropertyType.Name.StartsWith("_")));
        }

        public static string Text(object value)
        {
            if (value is Enum)
            {
                return value.ToString();
            }

            switch (Asn1Values.Get(value))
            {
                case byte[] octets: return Util.ByteArray.ByteArrayToHexString(octets);
                case bool boolean: return boolean ? "true" : "false";
                case long integer: return integer.ToString(CultureInfo.InvariantCulture);
                case int[] arcs: return string.Join(".", arcs);
                case bool[] bits: return new string(bits.Select(b => b ? '1' : '0').ToArray());
                case string text: return text;
                default: return string.Empty;
            }
        }

        /// <summary>A scalar in its canonical form from its text.</summary>
        public static object Parse(System.Type type, ValueKind kind, string text)
        {
            try
            {
                switch (kind)
                {
                    case ValueKind.Octets: return Util.ByteArray.HexStringToByteArray(text.Trim());
                    case ValueKind.Text: return text;
                    case ValueKind.Boolean: return XmlConvert.ToBoolean(text.Trim());
                    case ValueKind.Integer:
                        return type.IsEnum ? Convert.ToInt64(Enum.Parse(type, text.Trim(), true)) : long.Parse(text.Trim(), CultureInfo.InvariantCulture);
                    case ValueKind.Arcs: return text.Trim().Length == 0 ? new int[0] : text.Trim().Split('.').Select(arc => int.Parse(arc, CultureInfo.InvariantCulture)).ToArray();
                    case ValueKind.Null: return null;
                    default:
                        if (text.Trim().Any(c => c != '0' && c != '1'))
                        {
                            throw new FormatException("not a bit string");
                        }

                        return text.Trim().Select(c => c == '1').ToArray();
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                throw new Asn1ValidationException(4, $"XER: a bad {type.Name} value \"{text}\": {e.Message}");
            }
        }
    }
}
