/*
 * Maps a role given as null, an int, a numeric string or a name onto one of four role names, then
 * answers permission checks from that name. Every check normalizes first, so unknown or empty
 * input becomes Reader, which passes none of the checks. CanRemote admits Owner and Admin
 * outright, otherwise the host owner or a listed extra user.
 */
namespace Zaltaria.Abstractions.Desktop;

public static class HostAccessRules
{
    public const string Reader = "Reader";
    public const string Manager = "Manager";
    public const string Owner = "Owner";
    public const string Admin = "Admin";

    public static string NormalizeRole(object? role)
    {
        if (role == null) return Reader;
        // A boxed int maps directly: 2 gives Owner, and 7 gives Reader.
        if (role is int ri) return FromInt(ri);
        var s = role.ToString()?.Trim() ?? "";
        if (s.Length == 0) return Reader;
        // The prefix is removed case-insensitively, so "UserRolesAdmin" and "UserRoles3" both end
        // as Admin.
        if (s.StartsWith("UserRoles", StringComparison.OrdinalIgnoreCase))
            s = s["UserRoles".Length..];
        if (int.TryParse(s, out var n)) return FromInt(n);
        if (s.Equals(Admin, StringComparison.OrdinalIgnoreCase)) return Admin;
        if (s.Equals(Owner, StringComparison.OrdinalIgnoreCase)) return Owner;
        if (s.Equals(Manager, StringComparison.OrdinalIgnoreCase)) return Manager;
        return Reader;
    }

    public static bool CanManage(string? role)
    {
        var r = NormalizeRole(role);
        return r is Manager or Owner or Admin;
    }

    public static bool IsFenvinorAdmin(string? role)
        => NormalizeRole(role) == Admin;

    public static bool CanAlwaysRemote(string? role)
    {
        var r = NormalizeRole(role);
        return r is Owner or Admin;
    }

    public static bool CanRemote(string? ownerUserId, IEnumerable<string>? extraUserIds, string? userId, string? role)
    {
        if (CanAlwaysRemote(role)) return true;
        if (SameUser(userId, ownerUserId)) return true;
        // A blank userId is rejected before enumerating extraUserIds.
        return extraUserIds != null && !string.IsNullOrWhiteSpace(userId) &&
               extraUserIds.Any(id => SameUser(userId, id));
    }

    /// <summary>
    /// Blank ids never match, not even each other, and comparison is case-sensitive after trimming.
    /// </summary>
    public static bool SameUser(string? a, string? b)
        => !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
           && string.Equals(a.Trim(), b.Trim(), StringComparison.Ordinal);

    private static string FromInt(int n) => n switch
    {
        1 => Manager,
        2 => Owner,
        3 => Admin,
        _ => Reader,
    };
}
