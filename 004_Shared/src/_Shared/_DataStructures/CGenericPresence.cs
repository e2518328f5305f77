/*
 * Declares an abstract event envelope with four subclasses, for calls, connection supervision,
 * presence and DTMF. Attributes register these subclasses with both XmlSerializer and
 * DataContractSerializer. A resolver maps CGenericEvent to a fixed contract name and namespace. A
 * serializer class turns CGenericEvent into XML through DataContractSerializer or into JSON
 * through Newtonsoft.Json, and reads it back. The byte-reading methods catch every exception, log
 * it and return null. The string-reading XML methods first encode the text to bytes and then call
 * those byte readers.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using System.Xml.Serialization;

using TWS_Constants;

namespace Telvirex.TWS.GenericClass
{
    #region PPastructure

    /// <summary>
    /// XmlInclude lets XmlSerializer write and read these subclasses when the declared type is the
    /// abstract base. KnownType does the same for DataContractSerializer.
    /// </summary>
    [XmlInclude(typeof(CTLKCallEvent))]
    [XmlInclude(typeof(CTLKGenericDTMFEvent))]
    [XmlInclude(typeof(CTLKConnectionSupervisionEvent))]
    [XmlInclude(typeof(CTLKPresenceEvent))]

    [XmlRoot("CTLKGenericEvent")]
    [KnownType(typeof(CTLKCallEvent))]
    [KnownType(typeof(CTLKPresenceEvent))]
    [KnownType(typeof(CTLKConnectionSupervisionEvent))]
    [KnownType(typeof(CTLKGenericDTMFEvent))]
    [Serializable]
    public abstract class CTLKGenericEvent
    {
        public string eventType;

        public string userGuid;

        public string objectGuid;

        public string objectName;

        protected CTLKGenericEvent() { }
    }

    [Serializable]
    public class CTLKCallEvent : CTLKGenericEvent
    {
        public CGenericCCo[] genericCCOs;
    }

    [Serializable]
    public class CTLKConnectionSupervisionEvent : CTLKGenericEvent
    {
        public CGenericConnectionSupervision genericConnectionSupervision;
    }

    [Serializable]
    public class CTLKPresenceEvent : CTLKGenericEvent
    {
        public CGenericPresence[] genericPresences;
    }

    [Serializable]
    public class CTLKGenericDTMFEvent : CTLKGenericEvent
    {
        public CGenericDTMFEvent genericDTMF;
    }
    #endregion

    #region CGenericEventSerializer

    /// <summary>
    /// The two overrides must stay symmetric. TryResolveType writes CGenericEvent under the fixed
    /// name and namespace, and ResolveName maps exactly that pair back to the type. Every other
    /// type goes to the known-type resolver it was handed.
    /// </summary>
    public class TelvirexResolver : DataContractResolver
    {
        public override bool TryResolveType(Type dataContractType, Type declaredType, DataContractResolver knownTypeResolver, out System.Xml.XmlDictionaryString typeName, out System.Xml.XmlDictionaryString typeNamespace)
        {
            if (dataContractType == typeof(CGenericEvent))
            {
                System.Xml.XmlDictionary dictionary = new System.Xml.XmlDictionary();
                typeName = dictionary.Add("CGenericEvent");
                typeNamespace = dictionary.Add("http://Telvirex.TWS.GenericEvent/2009/10");
                return true;
            }
            // Null is passed as the next resolver, so the known-type resolver does not chain back
            // into this one.
            return knownTypeResolver.TryResolveType(dataContractType, declaredType, null, out typeName, out typeNamespace);
        }

        public override Type ResolveName(string typeName, string typeNamespace, Type declaredType, DataContractResolver knownTypeResolver)
        {
            if (typeName == "CGenericEvent" && typeNamespace == "http://Telvirex.TWS.GenericEvent/2009/10")
            {
                return typeof(CGenericEvent);
            }
            return knownTypeResolver.ResolveName(typeName, typeNamespace, declaredType, null);
        }
    }

    public class CGenericEventSerializer
    {
        /// <summary>
        /// dcsGenericEvent serves the byte-array write and read methods, while dcsGenericEvent2
        /// serves only the XML string writer.
        /// </summary>
        System.Runtime.Serialization.DataContractSerializer dcsGenericEvent;
        System.Runtime.Serialization.DataContractSerializer dcsGenericEvent2;
        System.Xml.Serialization.XmlSerializer dcsGenericEvent3;
        System.Xml.XmlWriterSettings xmlWriter;
        System.Xml.Serialization.XmlSerializerNamespaces nameSpace;
        public CGenericEventSerializer()
        {
            dcsGenericEvent = new System.Runtime.Serialization.DataContractSerializer(typeof(CGenericEvent));

            dcsGenericEvent2 = new System.Runtime.Serialization.DataContractSerializer(typeof(CGenericEvent));

            // These indenting settings apply only to the XML string output, not to the byte-array
            // output.
            xmlWriter = new System.Xml.XmlWriterSettings();
            xmlWriter.Indent = true;
            nameSpace = new System.Xml.Serialization.XmlSerializerNamespaces();
            nameSpace.Add("", "");
        }

        /// <summary>
        /// The XmlWriter buffers its output, so the using block must close it before the
        /// StringBuilder is read. Reading first could return truncated XML.
        /// </summary>
        public string serializeGenericEventToXmlFromObject(CGenericEvent genericEvent)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(sb, xmlWriter))
            {
                this.dcsGenericEvent2.WriteObject(writer, genericEvent);
            }
            
            return sb.ToString();
        }

        /// <summary>
        /// A null event gives an empty string rather than the JSON literal "null".
        /// </summary>
        public string serializeGenericEventToJSONFromObject(CGenericEvent genericEvent)
        {
            string jsonObj = string.Empty;

            if (genericEvent != null)
            {
                jsonObj = Newtonsoft.Json.JsonConvert.SerializeObject(genericEvent);
            }

            return jsonObj;
        }

        /// <summary>
        /// The text is encoded with CDelimiter.MsgEncoding so that
        /// deserializeByteJSONToGenericEvent, which decodes with the same encoding, can read it
        /// back. A null event gives null.
        /// </summary>
        public byte[] serializeGenericEventToJSONBytesFromObject(CGenericEvent genericEvent)
        {
            if (genericEvent != null)
            {

                Encoding encoding = Encoding.GetEncoding(CDelimiter.MsgEncoding);

                string json = Newtonsoft.Json.JsonConvert.SerializeObject(genericEvent);
                byte[] bytes = encoding.GetBytes(json);

                return bytes;
            }
            else
                return null;
        }

        /// <summary>
        /// These bytes come straight from the serializer's stream output and do not use
        /// CDelimiter.MsgEncoding. A null event gives null instead of an empty array.
        /// </summary>
        public byte[] serializeGenericEventFromObject(CGenericEvent genericEvent)
        { 
            System.IO.MemoryStream memStream = null;

            if (genericEvent != null)
            {
                memStream = new System.IO.MemoryStream();
                this.dcsGenericEvent.WriteObject(memStream, genericEvent);

                return memStream.ToArray();                
            }
            else
                return null;            
        }

        /// <summary>
        /// The string is turned into bytes with CDelimiter.MsgEncoding and parsed by the byte
        /// reader, so a parse failure is logged and gives null.
        /// </summary>
        public CGenericEvent deserializeXmlToGenericEvent(string xml)
        {            
            Encoding encoding = Encoding.GetEncoding(CDelimiter.MsgEncoding);
            return deserializeByteToGenericEvent(encoding.GetBytes(xml));
        }

        /// <summary>
        /// Encoding.GetEncoding runs outside any try block, so an unknown encoding name throws to
        /// the caller instead of being logged.
        /// </summary>
        public CGenericEvent deserializeXmlToGenericEvent(string xml, string encodingName)
        {
            Encoding encoding = Encoding.GetEncoding(encodingName);
            return deserializeByteToGenericEvent(encoding.GetBytes(xml));
        }

        public CGenericEvent deserializeJSONToGenericEvent(string json, string encodingName = "")
        {
            if (!String.IsNullOrEmpty(encodingName))
            {
                Encoding encoding = Encoding.GetEncoding(encodingName);
            }
            else
            {
                Encoding encoding = Encoding.GetEncoding(CDelimiter.MsgEncoding);
            }

            // Exceptions from this parse are not caught here, unlike in the byte-based JSON reader
            // below.
            return (CGenericEvent)Newtonsoft.Json.JsonConvert.DeserializeObject(json, typeof(CGenericEvent));
        }

        /// <summary>
        /// Any failure, whether null bytes, a decoding error or bad JSON, is logged and gives null.
        /// </summary>
        public CGenericEvent deserializeByteJSONToGenericEvent(byte[] bytes)
        {
            CGenericEvent genericEvent = null;

            try
            {
                Encoding encoding = Encoding.GetEncoding(CDelimiter.MsgEncoding);
                genericEvent = deserializeJSONToGenericEvent(encoding.GetString(bytes));

            }
            catch (Exception ex)
            {
                TWS_Logger.CLogger.Error(ex);
            }

            return genericEvent;

        }

        public CGenericEvent deserializeByteToGenericEvent(byte[] bytes, string encodingName)
        {
            CGenericEvent genericEvent = null;

            try
            {
                // The XML bytes are read with dcsGenericEvent. A parse error is logged and gives
                // null.
                genericEvent = (CGenericEvent)this.dcsGenericEvent.ReadObject(new System.IO.MemoryStream(bytes));
            }
            catch (Exception ex)
            {
                TWS_Logger.CLogger.Error(ex);
            }

            return genericEvent;
        }

        /// <summary>
        /// Null bytes make the MemoryStream constructor throw inside the try block, so they are
        /// logged and give null like any parse error.
        /// </summary>
        public CGenericEvent deserializeByteToGenericEvent(byte[] bytes)
        {
            CGenericEvent genericEvent = null;

            try
            {
                Encoding encoding = Encoding.GetEncoding(CDelimiter.MsgEncoding);
                genericEvent = (CGenericEvent)this.dcsGenericEvent.ReadObject(new System.IO.MemoryStream(bytes));
            }
            catch (Exception ex)
            {
                TWS_Logger.CLogger.Error(ex);
            }

            return genericEvent;
        }
    }

    #endregion
}
