/*
 * Compares a range of newly stored subject–verb–object records against earlier records and logs a
 * mind change wherever they disagree. Each new record with a provenance is matched, through the
 * store's subject index, against records that come before the range and share its subject and
 * verb. If the objects agree, the two sources are credited as corroborating. If they differ, a
 * winner is picked by source reliability, the loser is marked contradicted in the registry, and
 * the change is appended to the log and returned.
 */
using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Substrate;

public static class OutcomeDetector
{
    public static IReadOnlyList<MindChange> DetectOutcomes(
        Brabevex.Engine.Substrate.GrammarTriples.Store store,
        int start,
        int end,
        SourceRegistry registry,
        MindChangeLog mindLog,
        IBlobStore blobStore)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(mindLog);
        ArgumentNullException.ThrowIfNull(blobStore);

        var result = new List<MindChange>();

        // An empty or inverted range yields nothing, and so does a range running past the record
        // count; such a range is not clipped.
        if (end <= start)
            return result;

        var records = store.Records;
        if (end > records.Count)
            return result;

        // A missing object becomes an empty key, so two object-less records with the same subject
        // and verb count as agreeing.
        var subjKeys = new List<(int Index, string SubjKey, string Verb, string ObjKey, Source? Provenance)>(end - start);
        for (int i = start; i < end; i++)
        {
            var rec = records[i];
            string subjKey = rec.Subj.Key();
            string objKey = rec.Obj?.Key() ?? string.Empty;
            subjKeys.Add((i, subjKey, rec.Verb, objKey, rec.Provenance));
        }

        foreach (var entry in subjKeys)
        {
            int i = entry.Index;
            string subjKey = entry.SubjKey;
            string verb = entry.Verb;
            string objKey = entry.ObjKey;
            var provNew = entry.Provenance;

            // Records without provenance cannot be weighed, so they are skipped, as are subjects
            // missing from the index.
            if (provNew is null || !store.BySubj.TryGetValue(subjKey, out var indices))
                continue;

            var collected = new List<(int ExIdx, string ExObjKey, Source? ExProvenance, string ExObjSurface, string NewObjSurface)>();
            foreach (uint exIdxU in indices)
            {
                int exIdx = (int)exIdxU;
                // Only records before the range are compared, so records in the same batch never
                // contradict each other. With start 10 and end 12, record 11 is not checked
                // against record 10.
                if (exIdx < start && exIdx < records.Count)
                {
                    var exRec = records[exIdx];
                    if (string.Equals(exRec.Verb, verb, StringComparison.OrdinalIgnoreCase))
                    {
                        string exObjKey = exRec.Obj?.Key() ?? string.Empty;
                        string exObjSurface = exRec.Obj?.Surface ?? string.Empty;

                        string newObjSurface = records[i].Obj?.Surface ?? string.Empty;
                        collected.Add((exIdx, exObjKey, exRec.Provenance, exObjSurface, newObjSurface));
                    }
                }
            }

            foreach (var collectItem in collected)
            {
                string exObjKey = collectItem.ExObjKey;
                Source? exProvenance = collectItem.ExProvenance;
                string exObjSurface = collectItem.ExObjSurface;
                string newObjSurface = collectItem.NewObjSurface;

                if (string.Equals(objKey, exObjKey, StringComparison.Ordinal))
                {
                    // Corroboration needs two different source kinds; agreement between sources of
                    // the same kind records nothing.
                    if (exProvenance is { } prov && prov.Kind != provNew.Kind)
                    {
                        registry.RecordOutcome(provNew.Kind, SourceOutcome.Corroborated);
                        registry.RecordOutcome(prov.Kind, SourceOutcome.Corroborated);
                    }
                    continue;
                }

                float reNew = registry.Reliability(provNew.Kind);
                // An existing record with no provenance is weighed at a fixed reliability of 50.
                float reEx = exProvenance is { } p ? registry.Reliability(p.Kind) : 50f;
                Winner winner = MindChangeLog.PickWinner(reNew, reEx);

                string subject = records[i].Subj.Surface;
                string winnersTag = provNew.Kind.Tag();
                string reason = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0}({1:F1}) vs {2}({3:F1}) → {4}",
                    winnersTag,
                    reNew,
                    exProvenance is { } pr ? pr.Kind.Tag() : "unknown",
                    reEx,
                    winner.Tag());

                // Empty object surfaces are stored as null, and the timestamp is left at zero.
                var change = new MindChange(
                    Subj: subject,
                    Verb: verb,
                    OldObj: exObjSurface.Length == 0 ? null : exObjSurface,
                    NewObj: newObjSurface.Length == 0 ? null : newObjSurface,
                    OldSource: exProvenance,
                    NewSource: provNew,
                    Winner: winner,
                    Reasoning: reason,
                    At: 0);

                switch (winner)
                {
                    // Only the losing source is marked contradicted; if the new record wins
                    // against an existing record with no provenance, nothing is recorded.
                    case Winner.New:
                        if (exProvenance is { } prov2)
                            registry.RecordOutcome(prov2.Kind, SourceOutcome.Contradicted);
                        break;
                    case Winner.Existing:
                        registry.RecordOutcome(provNew.Kind, SourceOutcome.Contradicted);
                        break;
                    case Winner.Tie:
                        break;
                }

                // Registry outcomes are already recorded at this point, so when an IO failure
                // stops the append, the change is left out of the result but its registry effects
                // remain.
                try
                {
                    mindLog.Append(change, blobStore);
                    result.Add(change);
                }
                catch (System.IO.IOException)
                {
                }
            }
        }

        return result;
    }
}
