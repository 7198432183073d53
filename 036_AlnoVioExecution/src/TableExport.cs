using System.Buffers.Binary;
using AlnoVio.Json;
using AlnoVio.Primitives;
using AlnoVio.Storage;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// <para>
/// <b>The framing of table extraction.</b> A table comes out of a database — to be moved, or backed up — as an
/// ordered file: an eight-byte magic, one length-prefixed prologue document that names the table, its columns, its
/// privileges, and the statements that build it, followed by one length-prefixed document per row. The documents
/// are the system's own, so the thing that reads a table back needs nothing from the thing that wrote it.
/// </para>
/// </summary>
/// <remarks>
/// <para>
/// <b>The magic is eight bytes because a reader must prove the bytes are an export before it reads anything else in
/// them.</b> A file that does not begin with it is refused.
/// </para>
/// <para>
/// <b>Rows are not buffered, and no ordering is imposed.</b> Rows are written and read one at a time, in the order
/// they are handed over.
/// </para>
/// </remarks>
public static class TableExport
{
    /// <summary>
    /// <para>
    /// <b>The eight bytes a table export begins with.</b> A reader reads exactly this many before it reads anything
    /// else, and a file that does not begin with them is refused rather than guessed at.
    /// </para>
    /// </summary>
    /// <value>A read-only span over the export's eight-byte magic prologue; never empty.</value>
    public static ReadOnlySpan<byte> Magic => "DAISIEXP"u8;

    // --------------
    // The names under which a table's metadata is written into its export, and under which a read back finds it.
    // --------------
    //
    // They are `$`-led system paths, so that they cannot collide with a path in the user's own hierarchy.

    private static readonly PathId TableName = PathDictionary.SystemPath("$name");
    /// <summary>
    /// TableName is also the key for each column's name inside $columns, so the same identifier is
    /// read at two depths of the prologue.
    /// </summary>
    private static readonly PathId SchemaName = PathDictionary.SystemPath("$schema");
    private static readonly PathId Columns = PathDictionary.SystemPath("$columns");
    /// <summary>
    /// Besides a column's type, this key carries the header's timestamp ticks at the top level of
    /// the prologue; Encode and Decode must keep that pairing.
    /// </summary>
    private static readonly PathId TypeKind = PathDictionary.SystemPath("$typeKind");
    /// <summary>
    /// At the top level of the prologue this key carries the row count.
    /// </summary>
    private static readonly PathId Ordinal = PathDictionary.SystemPath("$ordinal");
    /// <summary>
    /// Carries the definition statements. Encode writes an empty array when Ddl is null, so they
    /// read back as empty, not null.
    /// </summary>
    private static readonly PathId Body = PathDictionary.SystemPath("$body");
    private static readonly PathId Paths = PathDictionary.SystemPath("$paths");
    /// <summary>
    /// The only top-level member Decode treats as optional. A prologue without it decodes with no
    /// access rules.
    /// </summary>
    private static readonly PathId Permissions = PathDictionary.SystemPath("$permissions");
    private static readonly PathId Principal = PathDictionary.SystemPath("$principal");
    private static readonly PathId Privileges = PathDictionary.SystemPath("$privileges");
    private static readonly PathId IsDeny = PathDictionary.SystemPath("$isDeny");

    /// <summary>
    /// <para>
    /// <b>Returns a copy of <paramref name="value"/> in which every member key has been carried through a path map.</b>
    /// </para>
    /// </summary>
    /// <param name="value"><para><b>The document whose member keys are to be remapped.</b> Non-<see cref="ElvitiaTypeCode.Object"/>/<see cref="ElvitiaTypeCode.Array"/> values are returned unchanged.</para></param>
    /// <param name="map"><para><b>Maps each existing path identifier to its new path identifier.</b> Never null.</para></param>
    /// <returns>
    /// <para>
    /// <b>A document with the same shape and the same values but every member key passed through <paramref name="map"/>.</b>
    /// </para>
    /// </returns>
    /// <remarks>
    /// <para>
    /// <b>How a document meets another dictionary.</b> A document is interned against the dictionary of the table
    /// that wrote it; when it is to be used against another dictionary, its keys have to be moved onto that
    /// dictionary's identifiers, recursively through nested objects and arrays.
    /// </para>
    /// </remarks>
    public static ElvitiaValue Rekey(ElvitiaValue value, Func<PathId, PathId> map)
    {
        // Checked before the switch, so a null map throws even for a scalar, where it would
        // otherwise never be called.
        ArgumentNullException.ThrowIfNull(map);
        // Only objects and arrays are rebuilt. Members and elements keep their order, and map is
        // called once per member key at every depth. Every other value is returned as the same
        // instance.
        return value.TypeCode switch
        {
            ElvitiaTypeCode.Object => ElvitiaValue.FromObject(
                [.. value.AsObject.Select(member => new KeyValuePair<PathId, ElvitiaValue>(map(member.Key), Rekey(member.Value, map)))]),
            ElvitiaTypeCode.Array => ElvitiaValue.FromArray(
                [.. value.AsArray.Select(element => Rekey(element, map))]),
            _ => value,
        };
    }

    /// <summary>
    /// <para>
    /// <b>Encodes a prologue to the document it is written as.</b> A prologue is an ordinary document, so the machinery
    /// that writes and reads every row also writes and reads every table's identity and privileges.
    /// </para>
    /// </summary>
    /// <param name="header"><para><b>The information about the table and the statements that rebuild it.</b> Must not be null.</para></param>
    /// <returns><para><b>The document holding all of that information.</b></para></returns>
    private static ElvitiaValue Encode(TableExportHeader header) => ElvitiaValue.FromObject(
    [
        new(TableName, ElvitiaValue.FromString(header.Table)),
        new(SchemaName, ElvitiaValue.FromString(header.Schema)),
        new(Ordinal, ElvitiaValue.FromInt64(header.Rows)),
        new(TypeKind, ElvitiaValue.FromInt64(header.TakenAtTicks)),
        new(Columns, ElvitiaValue.FromArray(
            [.. header.Columns.Select(column => ElvitiaValue.FromObject(
            [
                new(TableName, ElvitiaValue.FromString(column.Name)),
                new(TypeKind, ElvitiaValue.FromString(column.Type)),
            ]))])),
        new(Body, ElvitiaValue.FromArray([.. (header.Ddl ?? []).Select(ElvitiaValue.FromString)])),
        new(Paths, ElvitiaValue.FromArray([.. (header.Paths ?? []).Select(ElvitiaValue.FromString)])),
        new(Permissions, ElvitiaValue.FromArray(
            [.. (header.Permissions ?? []).Select(rule => ElvitiaValue.FromObject(
            [
                new(Principal, ElvitiaValue.FromString(rule.Principal)),
                new(Privileges, ElvitiaValue.FromInt64(rule.Privileges)),
                new(IsDeny, ElvitiaValue.FromBoolean(rule.IsDeny)),
            ]))])),
    ]);

    /// <summary>
    /// <para>
    /// <b>Decodes a prologue written by <see cref="Encode"/> back into a header.</b> A missing member is reported as
    /// the format error it is, so that a reader handed some unrelated document says that and stops.
    /// </para>
    /// </summary>
    /// <param name="document"><para><b>The prologue document to read.</b> Must not be null.</para></param>
    /// <returns><para><b>The decoded header.</b></para></returns>
    /// <exception cref="InvalidDataException"><paramref name="document"/> is missing a member the prologue must have.</exception>
    private static TableExportHeader Decode(ElvitiaValue document)
    {
        // Columns are required, but an empty array is accepted and yields no columns.
        List<(string Name, string Type)> columns = [];
        foreach (ElvitiaValue column in Member(document, Columns).AsArray)
        {
            columns.Add((Member(column, TableName).AsString, Member(column, TypeKind).AsString));
        }
        List<(string Principal, long Privileges, bool IsDeny)> permissions = [];
        // An absent member yields an empty list rather than a format error. A present one must
        // still give every rule a principal, privileges and a deny flag.
        ElvitiaValue grants = Optional(document, Permissions);
        if (!grants.IsUndefined)
        {
            foreach (ElvitiaValue rule in grants.AsArray)
            {
                permissions.Add((Member(rule, Principal).AsString, Member(rule, Privileges).AsInt64, Member(rule, IsDeny).AsBoolean));
            }
        }
        // Paths and Body are read with Member, so both must be present. Encode always writes them,
        // as empty arrays when the header had none.
        return new TableExportHeader(
            Member(document, TableName).AsString,
            Member(document, SchemaName).AsString,
            [.. columns],
            Member(document, Ordinal).AsInt64,
            Member(document, TypeKind).AsInt64,
            [.. Member(document, Paths).AsArray.Select(path => path.AsString)],
            [.. Member(document, Body).AsArray.Select(statement => statement.AsString)],
            permissions);
    }

    /// <summary>
    /// <para>
    /// <b>The member of a document that is present or left unset.</b> A table exported before a member existed reads
    /// back through this without the member.
    /// </para>
    /// </summary>
    /// <param name="document"><para><b>The document to look in.</b> Must not be null.</para></param>
    /// <param name="path"><para><b>The member being sought.</b></para></param>
    /// <returns><para><b>The member's value, or <see cref="ElvitiaValue.Undefined"/> when it is not there.</b></para></returns>
    private static ElvitiaValue Optional(ElvitiaValue document, PathId path)
    {
        // A linear scan in which the first matching key wins, so a later duplicate is never seen.
        foreach (KeyValuePair<PathId, ElvitiaValue> member in document.AsObject)
        {
            if (member.Key == path)
            {
                return member.Value;
            }
        }
        return ElvitiaValue.Undefined;
    }

    /// <summary>
    /// <para>
    /// <b>Returns the member of a document that must be present, or reports the prologue as malformed.</b>
    /// </para>
    /// </summary>
    /// <param name="document"><para><b>The document to look in.</b> Must not be null.</para></param>
    /// <param name="path"><para><b>The member being sought.</b></para></param>
    /// <returns><para><b>The member's value.</b></para></returns>
    /// <exception cref="InvalidDataException"><paramref name="document"/> has no <paramref name="path"/> member.</exception>
    private static ElvitiaValue Member(ElvitiaValue document, PathId path)
    {
        // Same scan as Optional: first match wins and later duplicates are ignored. The only
        // difference is the throw below.
        foreach (KeyValuePair<PathId, ElvitiaValue> member in document.AsObject)
        {
            if (member.Key == path)
            {
                return member.Value;
            }
        }
        // Every missing required member ends here, so a non-prologue document fails as a format
        // error naming the path.
        throw new InvalidDataException($"a table export is missing a member it must have ({path})");
    }

    /// <summary>
    /// <para>
    /// <b>Writes a table out, one row at a time, without ever holding more than one row.</b>
    /// </para>
    /// </summary>
    public sealed class Writer(IStorageDevice device) : IAsyncDisposable
    {
        /// <summary>
        /// <para><b>Holds the storage target into which bytes are written.</b> All writes are sequential.</para>
        /// </summary>
        private readonly IStorageDevice _device = device ?? throw new ArgumentNullException(nameof(device));

        /// <summary>
        /// <para><b>The next byte to be written.</b> Advances only as bytes actually reach the device so that it is always a valid append position for the next call.</para>
        /// </summary>
        private long _offset;

        /// <summary>
        /// <para><b>The rows written so far.</b></para>
        /// </summary>
        /// <value>Rows written by the writer so far; zero before a successful <see cref="WriteAsync"/>.</value>
        public long Rows { get; private set; }

        /// <summary>
        /// <para><b>Writes the magic and the prologue that begins an export.</b> Must be followed by one <see cref="WriteAsync"/> per row and closed with <see cref="DisposeAsync"/>.</para>
        /// </summary>
        /// <param name="header"><para><b>The information about the table and the statements that rebuild it.</b></para></param>
        /// <param name="cancellationToken"><para><b>Observed between the writes.</b></para></param>
        /// <returns><para><b>A task that completes once the prologue has been written.</b></para></returns>
        public async ValueTask StartAsync(TableExportHeader header, CancellationToken cancellationToken = default)
        {
            // WriteRawAsync takes an array, and a span over the literal cannot be held across an
            // await, so the magic is copied out first.
            byte[] signature = new byte[Magic.Length];
            Magic.CopyTo(signature);
            // The magic goes first and the prologue second, because the reader verifies them in
            // that order before any row.
            await WriteRawAsync(signature, cancellationToken).ConfigureAwait(false);
            await WriteDocumentAsync(Encode(header), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// <para><b>Writes one row. Buffers only that row.</b></para>
        /// </summary>
        /// <param name="row"><para><b>A document in the table's own dictionary.</b></para></param>
        /// <param name="cancellationToken"><para><b>Observed between the writes.</b></para></param>
        /// <returns><para><b>A task that completes once the row has been written; <see cref="Rows"/> is incremented only after that.</b></para></returns>
        public async ValueTask WriteAsync(ElvitiaValue row, CancellationToken cancellationToken = default)
        {
            await WriteDocumentAsync(row, cancellationToken).ConfigureAwait(false);
            // Counted only after the write returns, so a write that throws leaves Rows unchanged.
            Rows++;
        }

        /// <summary>
        /// <para><b>Flushes the device and releases it.</b> The magic and prologue are written eagerly in <see cref="StartAsync"/>, so an export is complete as soon as the last row is on the device.</para>
        /// </summary>
        /// <returns><para>A task that completes once the device has been flushed and disposed.</para></returns>
        public async ValueTask DisposeAsync()
        {
            // Flushed before disposal so buffered bytes reach the device. No trailer is written,
            // since the reader ends at the device's length.
            await _device.FlushAsync(default).ConfigureAwait(false);
            await _device.DisposeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// <para><b>Writes one document as its four-byte length and its bytes, which the reader needs to find it again.</b> Private so the framing cannot be bypassed by accident.</para>
        /// </summary>
        /// <param name="value"><para><b>The document to write.</b></para></param>
        /// <param name="cancellationToken"><para><b>Observed between the writes.</b></para></param>
        /// <returns><para><b>A task that completes once the length prefix and the document bytes are both on the device.</b></para></returns>
        private async ValueTask WriteDocumentAsync(ElvitiaValue value, CancellationToken cancellationToken)
        {
            byte[] bytes = DjsonWriter.Encode(value);
            // Prefix and body share one buffer so each document is a single device write. For
            // example, a 120-byte document becomes a 124-byte frame starting 78 00 00 00.
            byte[] frame = new byte[4 + bytes.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, bytes.Length);
            bytes.AsSpan().CopyTo(frame.AsSpan(4));
            // The magic takes 8 bytes, so a 124-byte prologue frame puts the first row at offset
            // 132.
            await WriteRawAsync(frame, cancellationToken).ConfigureAwait(false);
        }


        /// <summary>
        /// <para><b>Writes bytes at the writer's position and advances past them.</b></para>
        /// </summary>
        /// <param name="bytes"><para><b>The bytes written.</b></para></param>
        /// <param name="cancellationToken"><para><b>Observed between the writes.</b></para></param>
        /// <returns><para><b>A task that completes once the bytes have been written.</b></para></returns>
        private async ValueTask WriteRawAsync(byte[] bytes, CancellationToken cancellationToken)
        {
            await _device.WriteAsync(_offset, bytes, cancellationToken).ConfigureAwait(false);
            // Advanced only after the write completes. If a write throws, the next call retries
            // the same position instead of leaving a gap.
            _offset += bytes.Length;
        }
    }

    /// <summary>
    /// <para>
    /// <b>Reads an export back, one row at a time, without holding the whole of it.</b> A reader is bound to its
    /// device from construction.
    /// </para>
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>There is no end-of-file marker and no record count to read.</b> The documents simply run out when the
    /// device does, and a length prefix that claims more bytes than remain is reported as the truncation it is rather
    /// than read past the end of the device.
    /// </para>
    /// </remarks>
    public sealed class Reader(IStorageDevice device) : IAsyncDisposable
    {
        /// <summary>
        /// <para><b>The storage target from which bytes are read.</b> All reads are sequential.</para>
        /// </summary>
        private readonly IStorageDevice _device = device ?? throw new ArgumentNullException(nameof(device));

        /// <summary>
        /// <para><b>The next byte to be read.</b> Advanced only as bytes are actually consumed.</para>
        /// </summary>
        private long _offset;

        /// <summary>
        /// <para><b>The number of bytes on the device.</b> <c>-1</c> until <see cref="StartAsync"/> has read it.</para>
        /// </summary>
        private long _length = -1;

        /// <summary>
        /// <para><b>Reads the magic and prologue, which is how a restore knows the shape of what follows.</b> Must be called before <see cref="ReadAsync"/> and exactly once.</para>
        /// </summary>
        /// <param name="cancellationToken"><para><b>Observed between the reads.</b></para></param>
        /// <returns><para><b>A task whose result is the prologue, once the eight magic bytes have been verified.</b></para></returns>
        /// <exception cref="InvalidDataException">The file does not begin with the magic, or is shorter than the magic.</exception>
        public async ValueTask<TableExportHeader> StartAsync(CancellationToken cancellationToken = default)
        {
            // The length is taken once, so bytes appended later are never read. Until this runs
            // _length is -1, and ReadAsync returns null rather than reading.
            _length = await _device.GetLengthAsync(cancellationToken).ConfigureAwait(false);
            byte[] prologue = new byte[Magic.Length];
            // Checked before reading, so a file shorter than eight bytes gets this message instead
            // of a failed exact read.
            if (_length < prologue.Length)
            {
                throw new InvalidDataException("this is not a table export: it is shorter than its magic");
            }
            await _device.ReadExactAsync(0, prologue, cancellationToken).ConfigureAwait(false);
            // Set before the comparison. It matters only on success, when the prologue frame
            // begins at offset 8.
            _offset = prologue.Length;
            if (!prologue.AsSpan().SequenceEqual(Magic))
            {
                throw new InvalidDataException("this is not a table export: it does not begin with the right magic");
            }
            // The prologue is the first frame after the magic. Its Decode errors surface from here
            // as InvalidDataException.
            return Decode(await ReadDocumentAsync(cancellationToken).ConfigureAwait(false));
        }

        /// <summary>
        /// <para><b>Reads the next row, or reports that there are none left.</b> One row is buffered; none of the rest of the file is held.</para>
        /// </summary>
        /// <param name="cancellationToken"><para><b>Observed between the reads.</b></para></param>
        /// <returns>
        /// <para>
        /// <b>The next row as a document, or <c>null</c> once the file is exhausted.</b> The document is in the
        /// exporting database's dictionary.
        /// </para>
        /// </returns>
        /// <remarks>
        /// <para>
        /// <b>There is no end marker because there does not need to be one.</b> Running out of bytes is the end; the
        /// length prefix is what is checked, because a prefix that points past the end of the file is the difference
        /// between a file that ended cleanly and one that was cut off.
        /// </para>
        /// </remarks>
        public async ValueTask<ElvitiaValue?> ReadAsync(CancellationToken cancellationToken = default)
            => _offset >= _length ? null : await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);

        /// <summary>
        /// <para><b>Closes the reader and releases the device.</b></para>
        /// </summary>
        /// <returns><para><b>A task that completes once the device is disposed.</b></para></returns>
        public ValueTask DisposeAsync() => _device.DisposeAsync();

        /// <summary>
        /// <para><b>Reads one document by the frame it was written as — a four-byte length, then the bytes — and checks the length against what is actually there.</b></para>
        /// </summary>
        /// <param name="cancellationToken"><para><b>Observed between the reads.</b></para></param>
        /// <returns><para><b>A task whose result is the decoded document once the length prefix and its bytes have both been read.</b></para></returns>
        /// <exception cref="InvalidDataException">The length prefix is negative or claims more bytes than remain on the device — a truncated export.</exception>
        private async ValueTask<ElvitiaValue> ReadDocumentAsync(CancellationToken cancellationToken)
        {
            byte[] length = new byte[4];
            // The prefix is read at the current position; the bounds check below applies only to
            // the size it declares.
            await _device.ReadExactAsync(_offset, length, cancellationToken).ConfigureAwait(false);
            _offset += 4;
            // Little-endian, to match what the writer's WriteInt32LittleEndian produced.
            int size = BinaryPrimitives.ReadInt32LittleEndian(length);
            // A prefix with its high bit set reads as negative and is refused. The sum is a long,
            // so it cannot overflow. For example, with _length 200, _offset 140 after the prefix
            // and size 80, 220 exceeds 200 and the message reports 60 bytes left.
            if (size < 0 || _offset + size > _length)
            {
                throw new InvalidDataException(
                    $"a document claims {size} bytes and the export has {_length - _offset} left; it is truncated");
            }
            byte[] document = new byte[size];
            await _device.ReadExactAsync(_offset, document, cancellationToken).ConfigureAwait(false);
            // Advanced past the whole frame, so when the last row ends exactly at _length the next
            // ReadAsync returns null.
            _offset += size;
            return DjsonReader.Decode(document);
        }
    }
}
