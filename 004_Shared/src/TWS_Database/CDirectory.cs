/*
 * A contacts directory entity; CDatabase stores its Guid as _id.
 */
namespace TWS_Database
{
    /// <summary>A contacts directory.</summary>
    public class CDirectory
    {
        public string Guid { get; set; }
        public string Name { get; set; }
    }
}
