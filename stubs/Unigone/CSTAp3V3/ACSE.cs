// Stand-in for Unigone's CSTAp3V3 (the generated classes of CSTA phase III, ECMA-285, BER): the ACSE association request (ISO 8650)
// and the CSTA user information it carries, the association response (AARE); namespaces CSTAp3V3.ACSE_1, CSTAp3V3.CSTA_application_context_information,
// CSTAp3V3.CSTA_application_context_information_csta3.
using Unigone.Asn1RT.Type;

namespace CSTAp3V3.ACSE_1
{
    /// <summary>EXTERNAL ::= SEQUENCE { direct-reference OBJECT IDENTIFIER OPTIONAL, encoding CHOICE { single-ASN1-type, ... } }.</summary>
    public class EXTERNAL : Asn1Type
    {
        public class _encoding : Asn1Type
        {
            public Asn1OpenType Single_ASN1_type { get; set; } = new Asn1OpenType();
        }

        public int[] Direct_reference { get; set; }

        public _encoding Encoding { get; set; } = new _encoding();
    }

    /// <summary>Authentication-value ::= CHOICE { charstring, bitstring, external EXTERNAL, other }.</summary>
    public class Authentication_value : Asn1Type
    {
        public EXTERNAL External { get; set; } = new EXTERNAL();
    }

    /// <summary>Association-information ::= SEQUENCE OF EXTERNAL.</summary>
    public class Association_information : Asn1SequenceOf<Association_information._element_>
    {
        public class _element_ : EXTERNAL
        {
        }
    }

    /// <summary>AARQ-apdu ::= [APPLICATION 0] SEQUENCE { protocol-version, application-context-name, ..., sender-acse-requirements,
    /// calling-authentication-value, user-information }.</summary>
    public class AARQ_apdu : Asn1Type
    {
        public Asn1BitStringType Protocol_version { get; set; } = new Asn1BitStringType();

        public int[] Application_context_name { get; set; }

        public Asn1BitStringType Sender_acse_requirements { get; set; } = new Asn1BitStringType();

        public Authentication_value Calling_authentication_value { get; set; } = new Authentication_value();

        public Association_information User_information { get; set; } = new Association_information();
    }

    /// <summary>AARE-apdu ::= [APPLICATION 1] SEQUENCE { protocol-version, application-context-name, result Associate-result
    /// (accepted 0, rejected-permanent 1, rejected-transient 2), ... }: the PBX's answer to an AARQ.</summary>
    public class AARE_apdu : Asn1Type
    {
        public int[] Application_context_name { get; set; }

        public long Result { get; set; }
    }

    /// <summary>ACSE-apdu ::= CHOICE { aarq AARQ-apdu, aare AARE-apdu, rlrq, rlre, abrt }.</summary>
    public class ACSE_apdu : Asn1Type
    {
        /// <summary>
        /// Of the ACSE-apdu CHOICE, only the aarq and aare alternatives have a member in this stub.
        /// An rlrq, rlre or abrt APDU has nowhere to go.
        /// </summary>
        public AARQ_apdu Aarq { get; set; } = new AARQ_apdu();

        public AARE_apdu Aare { get; set; } = new AARE_apdu();
    }
}

namespace CSTAp3V3.CSTA_application_context_information
{
    /// <summary>CSTAFunctionality ::= SEQUENCE of BIT STRINGs, one per service group.</summary>
    public class CSTAFunctionality : Asn1Type
    {
        public Asn1BitStringType SwitchingFunctionServices { get; set; } = new Asn1BitStringType();

        public Asn1BitStringType EventReportServices { get; set; } = new Asn1BitStringType();

        public Asn1BitStringType StatusReportingServices { get; set; } = new Asn1BitStringType();
    }
}

namespace CSTAp3V3.CSTA_application_context_information_csta3
{
    using CSTAp3V3.CSTA_application_context_information;

    /// <summary>ACSEUserInformationForCSTA ::= CHOICE { newDefinition SEQUENCE { cSTAVersion, cSTAFunctionsRequiredByApplication,
    /// cSTAFunctionsThatCanBeSupplied }, ... }.</summary>
    public class ACSEUserInformationForCSTA : Asn1Type
    {
        public class _newDefinition : Asn1Type
        {
            public Asn1BitStringType CSTAVersion { get; set; } = new Asn1BitStringType();

            public CSTAFunctionality CSTAFunctionsRequiredByApplication { get; set; } = new CSTAFunctionality();

            public CSTAFunctionality CSTAFunctionsThatCanBeSupplied { get; set; } = new CSTAFunctionality();

            public CSTAFunctionality cSTAFunctionsRequiredByApplication() { return CSTAFunctionsRequiredByApplication; }

            public CSTAFunctionality cSTAFunctionsThatCanBeSupplied() { return CSTAFunctionsThatCanBeSupplied; }
        }

        public _newDefinition NewDefinition { get; set; } = new _newDefinition();
    }
}
