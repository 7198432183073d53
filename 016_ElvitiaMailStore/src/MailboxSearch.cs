/*
 * Finds messages in a mailbox that contain every token of a query by intersecting the message-id
 * sets from search_tokens. It returns at most MaxHits of them, in the order MailboxMail.List
 * yields for the folder.
 */
using AlnoVio.Execution;
using AlnoVio.Values;

namespace Elvitia.Mail.Store;

public static class MailboxSearch
{
    public const int MaxQueryChars = 200;
    public const int MaxHits = 50;

    public static IReadOnlyList<StoredMessage> Search(ElvitiaDatabase db, string mailboxId, string query, string? folderId)
    {
        if (query.Length > MaxQueryChars)
            throw new InvalidOperationException("Search q may be at most 200 characters.");

        var tokens = SearchTokenizer.Tokenize(query).ToList();
        if (tokens.Count == 0)
            return Array.Empty<StoredMessage>();

        // AND across index tokens: intersect message id sets.
        HashSet<string>? hit = null;
        foreach (var token in tokens)
        {
            var rows = MailSql.Query(db, "SELECT message_id FROM search_tokens WHERE mailbox_id = @m AND token = @t",
                MailSql.P(("@m", MailSql.Str(mailboxId)), ("@t", MailSql.Str(token))));
            var set = new HashSet<string>(rows.Rows.Select(r => r[0].AsString), StringComparer.Ordinal);
            // This gives AND semantics: tokens that match {1,2,3} and {2,3,4} leave {2,3}. An
            // empty set ends the search early.
            hit = hit is null ? set : hit.Intersect(set).ToHashSet(StringComparer.Ordinal);
            if (hit.Count == 0)
                return Array.Empty<StoredMessage>();
        }

        // The messages that List returns for the folder are filtered 500 at a time. At most
        // MaxHits of those are kept, in List's order.
        var results = new List<StoredMessage>();
        // Pages of 500 are scanned until MaxHits messages are kept or a page comes back empty.
        // Take caps each page so the total never exceeds MaxHits.
        for (var offset = 0; results.Count < MaxHits;)
        {
            var page = MailboxMail.List(db, mailboxId, folderId, 500, offset).ToList();
            if (page.Count == 0)
                break;
            results.AddRange(page.Where(m => hit!.Contains(m.Id)).Take(MaxHits - results.Count));
            offset += page.Count;
        }
        return results;
    }
}
