namespace TWS_Database
{
    /// <summary>Outcome of a controller or database call: Ok unless an error message was set.</summary>
    [System.Serializable]
    public class CResult
    {
        public string ErrorMessage { get; set; }
        public bool Ok => string.IsNullOrEmpty(ErrorMessage);
        public string InfoMessage { get; set; }
        public int AffectedDocuments { get; set; }
    }

    [System.Serializable]
    public class CResult<T> : CResult
    {
        public T Result { get; set; }
    }
}
