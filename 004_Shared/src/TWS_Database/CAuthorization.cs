using TWS_Constants;

namespace TWS_Database
{
    /// <summary>An authorization: a user (of the kind UserType) is authorized to something (an application, a phone queue …).</summary>
    public class CAuthorization
    {
        public string Guid { get; set; }
        public string SomethingGuid { get; set; }
        public string UserGuid { get; set; }
        public EGuidType UserType { get; set; }
        public EGuidType SomethingType { get; set; }

        // The same values under the names the licences managers (008) use: who is authorized to what, and what kind of thing.
        [LiteDB.BsonIgnore] public string GuidWho { get => UserGuid; set => UserGuid = value; }
        [LiteDB.BsonIgnore] public string GuidWhat { get => SomethingGuid; set => SomethingGuid = value; }
        [LiteDB.BsonIgnore] public int GuidWhatType { get => (int)SomethingType; set => SomethingType = (EGuidType)value; }
    }
}
