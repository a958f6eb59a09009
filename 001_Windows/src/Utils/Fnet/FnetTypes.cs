using System.IO;

namespace BelvoVex.Utils.Fnet;

/// <summary>
/// A failure reading the FNET folder. The message is the L (resource) key's sentence with its arguments,
/// so it can be shown to the user as it is.
/// </summary>
public sealed class FnetException : Exception
{
    public string key { get; }

    public FnetException(string key, params object[] args)
        : base(args.Length == 0 ? L.i[key] : L.i.f(key, args))
    {
        this.key = key;
    }

    /// <summary>The text to show for a failure: a read failure's own sentence, otherwise the exception's message.</summary>
    public static string describe(Exception problem) => problem switch
    {
        FnetException fnet => fnet.Message,
        IOException or UnauthorizedAccessException => problem.Message,
        _ => $"{problem.GetType().Name}: {problem.Message}",
    };
}

/// <summary>What a converter reads a column as; checked against the column's MySQL type when a table opens.</summary>
public enum FnetValueKind
{
    Integer,
    Number,
    Text,
    Date,
    Time,
    DateTime,
}
