/*
 * Attribute carrying a database name and a collection name as public fields, both null unless
 * assigned.
 */
using MongoDB.Driver;
using norveRio;

namespace norveRio
{
    /// <summary>
    /// 集合类
    /// </summary>
    public class wCollectionBase2Attribute : Attribute
    {
        /// <summary>
        /// No constructor sets this, so it is given as a named argument or left null.
        /// </summary>
        public string databaseName;
        public string collectionName;

        public wCollectionBase2Attribute() { }
        public wCollectionBase2Attribute(string collectionName) { this.collectionName = collectionName; }
    }
}
