/*
 * Describes the manifest.json written into each backup archive: schema version, app version,
 * machine, database, configured servers, trigger, local start and finish times, and per-collection
 * document and byte counts.
 */
using MongoDB.Bson;

namespace BelvoVex.Utils
{
    public class BackupManifestCollection
    {
        public string name { get; set; } = "";
        public long documents { get; set; }
        /// <summary>
        /// Sum of the serialized BSON bytes written to that collection's .bson file.
        /// </summary>
        public long bytes { get; set; }
    }

    public class BackupManifest
    {
        /// <summary>
        /// Stored in every new manifest through the schemaVersion default.
        /// </summary>
        public const int currentSchemaVersion = 1;

        public int schemaVersion { get; set; } = currentSchemaVersion;
        public string appVersion { get; set; } = "";
        public string machine { get; set; } = "";
        public string database { get; set; } = "";
        public List<string> servers { get; set; } = new();
        public string trigger { get; set; } = "";
        public string startedAtLocal { get; set; } = "";
        public string finishedAtLocal { get; set; } = "";
        public List<BackupManifestCollection> collections { get; set; } = new();
        public long totalDocuments { get; set; }
    }
}
