using System.Runtime.Serialization;

namespace TWS_Database
{
    /// <summary>Outcome of a controller or database call: Ok unless an error message was set.</summary>
    [System.Serializable]
    [DataContract]
    public class CResult
    {
        [DataMember] public string ErrorMessage { get; set; }
        public bool Ok => string.IsNullOrEmpty(ErrorMessage);
        [DataMember] public string InfoMessage { get; set; }
        [DataMember] public int AffectedDocuments { get; set; }
    }

    [System.Serializable]
    [DataContract]
    public class CResult<T> : CResult
    {
        [DataMember] public T Result { get; set; }
    }
}
