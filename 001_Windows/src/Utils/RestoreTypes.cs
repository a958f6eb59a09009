/*
 * Data types passed between RestoreService and its callers: progress steps, restore options, the
 * details shown to the store-mismatch callback, the archive preview and the final outcome. All are
 * set through init-only properties in object initializers.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BelvoVex.Utils;

public class RestoreProgress {
public string text { get; init; } = "";
/// <summary>
/// Always 0 to 100; RestoreService clamps it before reporting.
/// </summary>
public double value { get; init; }
public bool canCancel { get; init; }
}

public class RestoreOptions {
public string? imageDirectory { get; init; }
/// <summary>
/// Defaults to keeping the current admin; the rollback paths set it to false.
/// </summary>
public bool keepCurrentAdmin { get; init; } = true;
}

public class RestoreStoreMismatch {
public string archiveStoreName { get; init; }
public string archiveStoreId { get; init; } = "";
public string currentStoreId { get; init; } = "";
}

public class RestorePreview {
public string path { get; init; } = "";
public string fileName { get; init; } = "";
public DateTime? at { get; init; }
public long packedBytes { get; init; }
public long unpackedBytes { get; init; }
public int collectionCount { get; init; }
public List<string> collectionNames { get; init; } = [];
public string? message { get; init; }
/// <summary>
/// Any message, even an empty one, marks the preview unreadable.
/// </summary>
public bool isReadable => message == null;
}

public class RestoreOutcome {
public RestoreResult result { get; init; }
public string? fileName { get; init; }
public long documents { get; init; }
public int collections { get; init; }
public int images { get; init; }
public long failedDocuments { get; init; }
public int indexFailures { get; init; }
public TimeSpan elapsed { get; init; }
public string message { get; init; }
public string? safetyFileName { get; init; }
/// <summary>
/// True once applying has started, so the database may already differ from its earlier state.
/// </summary>
public bool isCommitted { get; init; }
/// <summary>
/// Set only by rollbackAsync, when restoring the safety backup succeeded.
/// </summary>
public bool isRolledBack { get; init; }
public bool isMigrated { get; init; }
}
