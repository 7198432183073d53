/*
 * Models an ingest result as one of three cases: success with optional extraction counts,
 * rejection with a reason, or error text.
 */
using System.Collections.Generic;
using Brabevex.Engine.Grammar;

namespace Brabevex.Engine.Ingest;

public abstract record IngestOutcome
{
    /// <summary>
    /// The private constructor limits subtypes to the nested records, so these three cases are
    /// exhaustive.
    /// </summary>
    private IngestOutcome() { }

    public sealed record Ingested(uint Id, int SentenceCount, float Quality, ExtractionStats? Extraction = null) : IngestOutcome;
    public sealed record Rejected(RejectReason Reason) : IngestOutcome;
    public sealed record Error(string Detail) : IngestOutcome;
}

public sealed record ExtractionStats(
    int Kept,
    int OovSkipped,
    int DefectSentences,
    int Triples,
    int ZeroTripleSentences,
    IReadOnlyDictionary<DefectKind, int> DefectsByKind,
    int ClarityGaps = 0,
    int ConsistencyFindings = 0,
    int DeceptionFlags = 0)
{
    /// <summary>
    /// Rates divide by Kept and return 0.0 when it is zero; 3 defect sentences of 12 kept gives
    /// 0.25.
    /// </summary>
    public double DefectRate => Kept == 0 ? 0.0 : (double)DefectSentences / Kept;
    public double Yield => Kept == 0 ? 0.0 : (double)Triples / Kept;
    public double ZeroTripleRate => Kept == 0 ? 0.0 : (double)ZeroTripleSentences / Kept;
}
