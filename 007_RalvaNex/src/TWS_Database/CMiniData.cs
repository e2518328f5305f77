namespace TWS_Database
{
    /// <summary>A short reference to a stored object: its guid and name.</summary>
    public class CMiniData
    {
        public string Guid { get; set; }
        public string Name { get; set; }

        public CMiniData(string guid, string name)
        {
            Guid = guid;
            Name = name;
        }
    }
}
