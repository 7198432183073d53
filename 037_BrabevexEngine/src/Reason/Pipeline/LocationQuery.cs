namespace Brabevex.Engine.Reason.Pipeline;

/// <summary>
/// Location question posed to the reasoning pipeline; the set of question kinds is closed.
/// </summary>
public abstract record LocationQuery
{
    /// <summary>
    /// The private constructor means only the nested records can derive from this type, so a switch
    /// over Polar, WhereFor and WhoAt covers every case.
    /// </summary>
    private LocationQuery() { }

    /// <summary>"Is/was X at P?"</summary>
    public sealed record Polar(string Subject, string Prep, string Object, string Aux = "was") : LocationQuery;

    /// <summary>"Where is/was X?"</summary>
    public sealed record WhereFor(string Subject, string Aux = "was") : LocationQuery;

    /// <summary>"Who was/is at X?"</summary>
    public sealed record WhoAt(string Object) : LocationQuery;
}
