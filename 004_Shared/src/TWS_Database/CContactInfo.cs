using TWS_Constants;

namespace TWS_Database
{
    /// <summary>One contact info of a contact: a phone (Value as shown, RawValue as dialled, RedList when hidden) or a custom field (Key, Value).</summary>
    public class CContactInfo
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public string RawValue { get; set; }
        public string RedList { get; set; }
        public EContactInfoType Type { get; set; }
    }
}
