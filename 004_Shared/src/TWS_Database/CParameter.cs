namespace TWS_Database
{
    /// <summary>A stored parameter: a global value (no owner) or one for an owner (user, domain) and application.</summary>
    public class CParameter
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string OwnerGuid { get; set; }
        public string Application { get; set; }
    }
}
