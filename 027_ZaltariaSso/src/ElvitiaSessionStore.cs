/*
 * Keeps at most one session in process memory; Load returns null instead of a session that is
 * missing or no longer valid.
 */
namespace Zaltaria.Sso;

public sealed class ElvitiaSessionStore
{
    private ElvitiaSession? _memory;

    public ElvitiaSession? Load()
    {
        var session = _memory;
        if (session is null || !session.IsValid)
            return null;
        return _memory;
    }

    public void Save(ElvitiaSession session) => _memory = session;

    public void Clear() => _memory = null;
}
