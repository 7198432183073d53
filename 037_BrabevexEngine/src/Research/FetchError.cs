using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Research;

/// <summary>Why a research fetch produced no page; <see cref="Message"/> is the line shown in traces.</summary>
public abstract record FetchError
{
    private FetchError() { }

    public abstract string Message { get; }

    /// <summary>The source has nothing under the topic.</summary>
    public sealed record NotFound(SourceKind Source, string Topic) : FetchError
    {
        public override string Message => $"{Source} has no page for \"{Topic}\"";
    }

    /// <summary>The source could not be asked (no token, transport failure, error status).</summary>
    public sealed record Failed(SourceKind Source, string Topic, string Reason) : FetchError
    {
        public override string Message => $"{Source} fetch for \"{Topic}\" failed: {Reason}";
    }
}
