/*
 * Converts git signatures and tree objects between their serialized forms and these models. A
 * signature round-trips as "name <email> seconds ±HHMM". A tree serializes each entry as mode, a
 * space, the UTF-8 name, a NUL and the 20 raw id bytes, and Parse reads that layout back into
 * entries with lowercase hex ids. An entry's kind is decided from its mode string alone.
 */
using System.Text;

namespace FenbeTix.Core.Git;

/// <summary>
/// Represents a Git signature (author or committer)
/// </summary>
public class GitSignature
{
    public override string ToString()
    {
        // An offset of -05:30 gives the sign "-" and a Duration of 05:30, so the line ends in
        // "-0530".
        var offset = Timestamp.Offset;
        var sign = offset >= TimeSpan.Zero ? "+" : "-";
        var absOffset = offset.Duration();
        return $"{Name} <{Email}> {Timestamp.ToUnixTimeSeconds()} {sign}{absOffset.Hours:D2}{absOffset.Minutes:D2}";
    }

    public static GitSignature Parse(string line)
    {
        var parts = line.IndexOf('<');
        var end = line.IndexOf('>');
        if (parts < 0 || end < 0)
            throw new FormatException($"Invalid signature: {line}");

        var name = line[..parts].TrimEnd();
        var email = line[(parts + 1)..end];
        // end + 2 skips the '>' and one space. The rest must be seconds then zone, as in
        // "1700000000 +0200", or the indexing and parsing below throw.
        var remainder = line[(end + 2)..].Trim().Split(' ');
        var unixSeconds = long.Parse(remainder[0]);
        var tzStr = remainder[1];

        // Any first character other than '+' is taken as negative, and the sign applies to hours
        // and minutes alike, so "-0130" becomes -1 h -30 min.
        var tzSign = tzStr[0] == '+' ? 1 : -1;
        var tzHours = int.Parse(tzStr[1..3]);
        var tzMinutes = int.Parse(tzStr[3..5]);
        var offset = new TimeSpan(tzSign * tzHours, tzSign * tzMinutes, 0);

        return new GitSignature
        {
            Name = name,
            Email = email,
            Timestamp = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToOffset(offset)
        };
    }

    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Git tree object - directory listing
/// </summary>
public class GitTree : GitObject
{
    public List<GitTreeEntry> Entries { get; set; } = [];

    public override GitObjectType Type => GitObjectType.Tree;

    public override byte[] SerializeContent()
    {
        using var ms = new MemoryStream();

        foreach (var entry in Entries)
        {
            // Entries are written in list order with no sorting, so the bytes follow Entries
            // exactly as given.
            var line = $"{entry.Mode} {entry.Name}\0";
            var bytes = Encoding.UTF8.GetBytes(line);
            ms.Write(bytes);

            var shaBytes = ObjectHasher.ShaToBytes(entry.Sha);
            ms.Write(shaBytes);
        }

        return ms.ToArray();
    }

    public static GitTree Parse(byte[] content)
    {
        var tree = new GitTree();
        var pos = 0;

        while (pos < content.Length)
        {
            // Parse mode
            var spacePos = Array.IndexOf(content, (byte)' ', pos);
            if (spacePos < 0)
                throw new FormatException($"Invalid tree entry at offset {pos}: missing mode separator");
            var mode = Encoding.ASCII.GetString(content, pos, spacePos - pos);
            pos = spacePos + 1;

            // Parse name
            var nullPos = Array.IndexOf(content, (byte)'\0', pos);
            if (nullPos < 0)
                throw new FormatException($"Invalid tree entry at offset {pos}: missing name terminator");
            var name = Encoding.UTF8.GetString(content, pos, nullPos - pos);
            pos = nullPos + 1;

            // Parse SHA (20 bytes)
            if (content.Length - pos < 20)
                throw new FormatException($"Invalid tree entry at offset {pos}: truncated object id");
            var shaBytes = new byte[20];
            Buffer.BlockCopy(content, pos, shaBytes, 0, 20);
            var sha = Convert.ToHexString(shaBytes).ToLowerInvariant();
            pos += 20;

            tree.Entries.Add(new GitTreeEntry { Mode = mode, Name = name, Sha = sha });
        }

        return tree;
    }
}

public class GitTreeEntry
{
    public string Mode { get; set; } = "100644";
    public string Name { get; set; } = "";
    public string Sha { get; set; } = "";
    /// <summary>
    /// Directory modes match with or without a leading zero. Gitlink mode 160000 marks a submodule
    /// commit, and every other mode, known or not, counts as a blob.
    /// </summary>
    public bool IsTree => Mode is "040000" or "40000" or "040755" or "40755";
    public bool IsGitLink => Mode == "160000";
    public bool IsBlob => !IsTree && !IsGitLink;
}
