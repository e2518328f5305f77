namespace TWS_Database
{
    /// <summary>A contact's phone number in the form searched by number (DialingPlan.NormalizeNumberForReverse).</summary>
    public class CPhoneNumber
    {
        public string PhoneNumberReverse { get; set; }
    }
}
