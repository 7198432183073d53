/*
 * Keeps node enrollment records as one JSON array stored under the "cluster.enrollments" key of
 * the cluster key-value store. Every read deserializes the whole list, and each upsert reads,
 * changes and rewrites the entire array, so the stored value is replaced as a whole on every
 * write.
 */
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Json;
using Elvitia.Srv.Data;
using System.Text.Json;

namespace Elvitia.Srv.Control.Services;

/// <summary>
/// Cluster approval records stored in the shared cluster key-value table.
/// </summary>
public sealed class EnrollmentStore
{
    private readonly ISrvStore _store;

    /// <summary>Creates the enrollment store.</summary>
    public EnrollmentStore(ISrvStore store)
    {
        _store = store;
    }

    /// <summary>Lists enrollment records.</summary>
    public async Task<IReadOnlyList<NodeEnrollment>> ListAsync(CancellationToken cancellationToken)
    {
        var json = await _store.Cluster.GetValueAsync("cluster.enrollments", cancellationToken).ConfigureAwait(false);
        // A missing or blank value, or a stored JSON null, yields an empty list rather than null.
        return string.IsNullOrWhiteSpace(json)
            ? []
            : JsonSerializer.Deserialize(json, SrvJsonContext.Default.IReadOnlyListNodeEnrollment) ?? [];
    }

    /// <summary>Looks up one enrollment by id.</summary>
    public async Task<NodeEnrollment?> GetAsync(string id, CancellationToken cancellationToken)
    {
        var all = await ListAsync(cancellationToken).ConfigureAwait(false);
        // The ordinal comparison makes ids case-sensitive; if ids repeat, only the first match is
        // returned.
        return all.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal));
    }

    /// <summary>Creates or replaces an enrollment and persists the list.</summary>
    public async Task UpsertAsync(NodeEnrollment enrollment, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(enrollment);
        var all = (await ListAsync(cancellationToken).ConfigureAwait(false)).ToList();
        // Replacing in place keeps the existing order, while a new id is appended at the end.
        var index = all.FindIndex(item => string.Equals(item.Id, enrollment.Id, StringComparison.Ordinal));
        if (index >= 0)
        {
            all[index] = enrollment;
        }
        else
        {
            all.Add(enrollment);
        }

        await _store.Cluster.SetValueAsync(
                "cluster.enrollments",
                JsonSerializer.Serialize(all, SrvJsonContext.Default.IReadOnlyListNodeEnrollment),
                cancellationToken)
            .ConfigureAwait(false);
    }
}
