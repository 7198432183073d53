using System.Buffers.Binary;
using AlnoVio.Buffers;
using AlnoVio.Heap;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Recovery;
using AlnoVio.Storage;

namespace AlnoVio.Indexing;

/// <summary>
/// Writes an <see cref="LsmRun"/> down inside pages, and opens one back as an
/// <see cref="ILsmRun"/> that reads its entries out of the pool.
///
/// <para>
/// A run is a set of blocks of sorted entries, index blocks after them naming the
/// last key of each, and an overflow chain holding the Bloom filter. A key that does
/// not fit in an empty block is refused.
/// </para>
/// </summary>
/// <remarks>
/// <para>
/// A run's blocks are forced before the descriptor that names them is returned, so a
/// crash in the middle leaves pages no descriptor reaches.
/// </para>
/// </remarks>
public sealed class LsmRunStore
{
  private readonly BufferPool _pool;
  private readonly PageMutator _mutator;
  private readonly IPageAllocator _allocator;
  private readonly OverflowStore _overflow;
  private readonly int _pageSize;

  public LsmRunStore(BufferPool pool, PageMutator mutator, IPageAllocator allocator, int pageSize)
  {
    ArgumentNullException.ThrowIfNull(pool);
    ArgumentNullException.ThrowIfNull(mutator);
    ArgumentNullException.ThrowIfNull(allocator);

    _pool = pool;
    _mutator = mutator;
    _allocator = allocator;
    _pageSize = pageSize;
    _overflow = new OverflowStore(pool, mutator, allocator, pageSize);
  }

  /// <summary>How much of a page a block's entries get.</summary>
  public int BlockSize => _pageSize - 64;

  /// <summary>
  /// Writes <paramref name="run"/>'s pages, forces them, and returns the descriptor the
  /// catalog names them by. The filter's bits go into an overflow chain of their own.
  /// </summary>
  public LsmRunDescriptor Write(Xid writer, LsmRun run)
  {
    ArgumentNullException.ThrowIfNull(run);

    // An empty run gets a descriptor with no pages and a filter reference to no page. Open and
    // TryGet check the entry count before touching either.
    if (run.Count == 0)
      return new LsmRunDescriptor(run.Sequence, run.Level, 0, 0, [], [],
        new BlobRef(PageId.None, 0, 0, 0), 0, [], []);

    var body = new byte[BlockSize];
    // Each entry is written into a fixed 9-byte value. Index entries carry a 4-byte little-endian
    // page id instead.
    var pathValue = new byte[9];

    var dataPages = new List<PageId>();
    var blockKeys = new List<byte[]>();
    // The estimate covers the data blocks plus one spare page, and index pages draw on the same
    // reservation. With 4096-byte pages, BlockSize is 4032, so a 10,000-byte run reserves 10000 /
    // 4032 + 1 = 3 pages. Pages beyond the estimate are allocated singly and may not be
    // contiguous.
    var reservation = new Reservation(_allocator, (int)(run.SizeInBytes / BlockSize + 1));

    byte[] firstKey = null;
    byte[] lastKey = null;

    var block = new LsmBlockWriter(body, payloadSize: 9);

    foreach (var (key, entry) in run.ScanAll())
    {
      firstKey ??= key;
      lastKey = key;

      entry.Write(pathValue);

      if (!block.TryAdd(key, pathValue))
      {
        block.Finish();
        blockKeys.Add(block.LastKey.ToArray());   // this leaf's top key, into the index

        dataPages.Add(WriteBlockPage(writer, body, reservation));

        body.AsSpan().Clear();   // the base of the next block
        block = new LsmBlockWriter(body, payloadSize: 9);

        // The retry goes into a freshly cleared block, so it fails only for a key too large for a
        // whole block.
        if (!block.TryAdd(key, pathValue))
          throw new InvalidOperationException(
            $"a {key.Length}-byte key did not fit in an empty block of {BlockSize} bytes");
      }
    }

    if (block.Count > 0)
    {
      block.Finish();
      blockKeys.Add(block.LastKey.ToArray());
      dataPages.Add(WriteBlockPage(writer, body, reservation));
    }

    var indexPages = WriteIndex(writer, body, blockKeys, dataPages, reservation);

    reservation.ReleaseUnused();

    // Forcing comes after the unused reservation is released and before the descriptor exists. A
    // crash before this point leaves pages that no descriptor names.
    ForceRun(dataPages, indexPages);

    // The filter chain comes from the overflow store's own allocations, not from the reservation,
    // so it is neither forced here nor counted in the data or index extents.
    var filter = _overflow.Write(writer, run.Filter.Bits);

    return new LsmRunDescriptor(
      run.Sequence, run.Level, run.Count, run.SizeInBytes,
      Extents.Of(dataPages), Extents.Of(indexPages), filter, run.Filter.HashCount,
      firstKey ?? [], lastKey ?? []);
  }

  /// <summary>
  /// Writes a run and opens it over the filter it was built with: the form the flush
  /// and the compactor use.
  /// </summary>
  public PersistedLsmRun Persist(Xid writer, LsmRun run)
  {
    ArgumentNullException.ThrowIfNull(run);
    // The filter the run was built with is reused instead of being read back from its chain.
    return new PersistedLsmRun(_pool, Write(writer, run), run.Filter);
  }

  /// <summary>Opens a persisted run, reading its filter from its overflow chain.</summary>
  public PersistedLsmRun Open(LsmRunDescriptor descriptor)
  {
    ArgumentNullException.ThrowIfNull(descriptor);

    // An empty run is written with no filter chain, so its filter is built in memory rather than
    // read.
    var filter = descriptor.EntryCount == 0
      ? BloomFilter.Build([], 10)
      : BloomFilter.FromBytes(_overflow.Read(descriptor.Filter), descriptor.FilterHashCount);

    return new PersistedLsmRun(_pool, descriptor, filter);
  }

  /// <summary>
  /// Opens a run after checking that the pages the descriptor names are intact blocks.
  /// A damaged index block or data block is reported as a failure of that run, with
  /// its reason, instead of an exception.
  /// </summary>
  public bool TryOpen(LsmRunDescriptor descriptor, out PersistedLsmRun run, out string reason)
  {
    ArgumentNullException.ThrowIfNull(descriptor);

    run = null;
    reason = null;

    try
    {
      // Pages are probed lazily, and the first bad one ends the check with its reason.
      foreach (var pageId in Probed(descriptor))
        if (!IsBlock(pageId, out reason))
          return false;

      run = Open(descriptor);
      return true;
    }
    catch (StorageDeviceException e)
    {
      reason = e.Message;
      return false;
    }
  }

  private static IEnumerable<PageId> Probed(LsmRunDescriptor descriptor)
  {
    foreach (var pageId in descriptor.IndexPages)
      yield return pageId;

    // Ends, not every page in between: reading a header off each page of a large run
    // would cost too much.
    foreach (var extent in descriptor.DataExtents)
    {
      yield return extent.First;
      // This is the extent's last page. With First 100 and Count 5, it is page 104.
      yield return new PageId(extent.First.Value + (uint)(extent.Count - 1));
    }
  }

  private bool IsBlock(PageId pageId, out string reason)
  {
    using var page = _pool.Fix(pageId, PageLatchMode.Read, BufferAccessStrategy.Normal);
    var header = new PageHeader(page.Bytes);

    if (header.PageType != PageType.LsmRun)
    {
      reason = $"page {pageId.Value} holds {header.PageType} rather than a block";
      return false;
    }

    if (!header.VerifyChecksum())
    {
      reason = $"page {pageId.Value} is a block that failed its checksum";
      return false;
    }

    reason = null;
    return true;
  }

  /// <summary>Frees a run's pages and its filter. Run by the compactor once nothing reads them.</summary>
  public int Free(Xid writer, LsmRunDescriptor descriptor)
  {
    ArgumentNullException.ThrowIfNull(descriptor);

    var freed = 0;

    foreach (var pageId in descriptor.Pages)
    {
      _allocator.Free(pageId);
      freed++;
    }

    // The count covers the run's pages plus the pages of its filter chain.
    return freed + _overflow.Free(writer, descriptor.Filter);
  }

  /// <summary>
  /// Writes the index over <paramref name="blockKeys"/>, filling as many pages as that
  /// takes.
  /// </summary>
  private List<PageId> WriteIndex(
    Xid writer, byte[] body, List<byte[]> blockKeys, List<PageId> dataPages,
    Reservation reservation)
  {
    var pages = new List<PageId>();
    var payload = new byte[4];

    body.AsSpan().Clear();   // the base, for the same reason as the data blocks
    var level = new LsmBlockWriter(body, payloadSize: 4);

    for (var i = 0; i < blockKeys.Count; i++)
    {
      // blockKeys and dataPages are appended together, one pair per finished block, so index i
      // pairs a block's last key with that block's page.
      BinaryPrimitives.WriteUInt32LittleEndian(payload, dataPages[i].Value);

      if (!level.TryAdd(blockKeys[i], payload))
      {
        level.Finish();
        pages.Add(WriteBlockPage(writer, body, reservation));

        body.AsSpan().Clear();
        level = new LsmBlockWriter(body, payloadSize: 4);

        if (!level.TryAdd(blockKeys[i], payload))
          throw new InvalidOperationException(
            $"a {blockKeys[i].Length}-byte key did not fit in an empty index block");
      }
    }

    if (level.Count > 0)
    {
      level.Finish();
      pages.Add(WriteBlockPage(writer, body, reservation));
    }

    return pages;
  }

  private void ForceRun(List<PageId> dataPages, List<PageId> indexPages)
  {
    var all = new List<PageId>(dataPages.Count + indexPages.Count);

    all.AddRange(dataPages);
    all.AddRange(indexPages);

    _pool.Force(all);
  }

  /// <summary>
  /// Writes a block's bytes into a page of their own, updates its checksum, and
  /// returns the page's id.
  /// </summary>
  private PageId WriteBlockPage(Xid writer, ReadOnlySpan<byte> body, Reservation reservation)
  {
    var pageId = reservation.Next();

    using (var page = _pool.FixNew(pageId, ObjectId.None, PageType.LsmRun))
    {
      // The block body goes after the 64-byte header. BlockSize is the page size less those 64
      // bytes, so the body fills the page exactly.
      body.CopyTo(page.Bytes.Slice(64));
      // The checksum is updated after the body is copied, so it covers the body that IsBlock
      // verifies.
      new PageHeader(page.Bytes).UpdateChecksum();
    }

    return pageId;
  }

  /// <summary>
  /// The run's pages, taken up front so they are contiguous when the estimate is right.
  ///
  /// <para>
  /// A page the estimate did not cover is the reservation's, when it has one left, and
  /// taken singly otherwise.
  /// </para>
  /// </summary>
  private sealed class Reservation
  {
    private readonly IPageAllocator _allocator;
    private readonly PageId[] _pages;
    private int _taken;

    public Reservation(IPageAllocator allocator, int count)
    {
      _allocator = allocator;
      _pages = allocator.AllocateRun(Math.Max(1, count));
    }

    public PageId Next() =>
      _taken < _pages.Length ? _pages[_taken++] : _allocator.Allocate();

    public void ReleaseUnused()
    {
      for (var i = _taken; i < _pages.Length; i++)
        _allocator.Free(_pages[i]);

      // A second call frees nothing, and Next then allocates pages singly.
      _taken = _pages.Length;
    }
  }
}

/// <summary>
/// A run whose blocks live in a pool and are read through it, each page released
/// inside the call that reads it.
/// </summary>
public sealed class PersistedLsmRun : ILsmRun
{
  private readonly BufferPool _pool;

  internal PersistedLsmRun(BufferPool pool, LsmRunDescriptor descriptor, BloomFilter filter)
  {
    _pool = pool;
    Descriptor = descriptor;
    Filter = filter;
  }

  /// <summary>The run's shape: its entries, its key bounds, its pages.</summary>
  public LsmRunDescriptor Descriptor { get; }

  public BloomFilter Filter { get; }

  public int Level => Descriptor.Level;

  public long Sequence => Descriptor.Sequence;

  public int Count => Descriptor.EntryCount;

  public long SizeInBytes => Descriptor.SizeInBytes;

  public ReadOnlySpan<byte> FirstKey => Descriptor.FirstKey;

  public ReadOnlySpan<byte> LastKey => Descriptor.LastKey;

  public bool TryGet(ReadOnlySpan<byte> key, out PathIndexEntry entry)
  {
    entry = default;

    // A Bloom filter never answers no for a key it holds, so a no here skips the index descent. An
    // empty run has no filter chain to consult.
    if (Count == 0 || !Filter.MightContain(key))
      return false;

    var located = Locate(key);

    if (located is not { } loc)
      return false;

    using var page = Fix(loc.PageId);

    if (!LsmBlock.TryFind(page.Bytes.Slice(64), key, out var value))
      return false;

    entry = PathIndexEntry.Read(value);
    return true;
  }

  public IEnumerable<(byte[] Key, PathIndexEntry Entry)> Scan(byte[] from, byte[] to)
  {
    ArgumentNullException.ThrowIfNull(from);

    if (Count == 0)
      yield break;

    // The run's keys all lie below from.
    if (LastKey.SequenceCompareTo(from) < 0)
      yield break;

    // The to bound is exclusive, and a null or empty to means no upper bound.
    if (to is { Length: > 0 } && FirstKey.SequenceCompareTo(to) >= 0)
      yield break;

    var located = Locate(from);

    if (located is not { } loc)
      yield break;

    var (pageIndex, entryIndex) = (loc.IndexPos, loc.EntryIndex);

    while (pageIndex < Descriptor.IndexPages.Count)
    {
      // The index block is read and released inside the call, taken whole: a scan
      // that walked it entry by entry while pinning the data block it yields into
      // would hold two pages of the pool at once for the length of the scan.
      var entries = ReadIndexBlockFrom(Descriptor.IndexPages[pageIndex], entryIndex, to);

      foreach (var (lastKey, blockPage) in entries)
      {
        // The first block can hold keys below from, and the last can hold keys at or past to.
        // DecodeRange filters both.
        foreach (var (key, value) in ReadDataBlock(blockPage, from, to))
          yield return (key, PathIndexEntry.Read(value));

        // Blocks hold ascending keys, so once a block's last key reaches the exclusive bound, no
        // later block can qualify.
        if (to is { Length: > 0 } && lastKey.AsSpan().SequenceCompareTo(to) >= 0)
          yield break;
      }

      // Only the first index page starts at the located entry. Every later page is read from its
      // first entry.
      entryIndex = 0;
      pageIndex++;
    }
  }

  public IEnumerable<(byte[] Key, PathIndexEntry Entry)> ScanAll()
    => Scan([], null);

  public bool Overlaps(ILsmRun other)
  {
    ArgumentNullException.ThrowIfNull(other);

    if (Count == 0 || other.Count == 0)
      return false;

    // The key ranges are closed on both ends, so [b,d] and [d,f] overlap at d.
    return FirstKey.SequenceCompareTo(other.LastKey) <= 0
      && other.FirstKey.SequenceCompareTo(LastKey) <= 0;
  }

  /// <summary>
  /// Descends the index to the data block and entry a key names.
  ///
  /// <para>
  /// Index blocks are sorted by their last key, so the leftmost one whose last key is
  /// at or past the probe names the only block that can hold it.
  /// </para>
  /// </summary>
  private (int IndexPos, int EntryIndex, PageId PageId)? Locate(ReadOnlySpan<byte> key)
  {
    var indexPages = Descriptor.IndexPages;

    if (indexPages.Count == 0)
      return null;

    var low = 0;
    var high = indexPages.Count - 1;

    // This binary search fixes one index page per probe to read its last key. If every last key is
    // below the probe, low ends on the final page, and Seek then runs past its entries.
    while (low < high)
    {
      var mid = (low + high) >> 1;

      if (LastKeyOf(indexPages[mid]).AsSpan().SequenceCompareTo(key) < 0)
        low = mid + 1;
      else
        high = mid;
    }

    using var page = Fix(indexPages[low]);
    var payload = page.Bytes.Slice(64);

    // The key is at or below this block's last key, so it lands among its entries;
    // no later block can hold it and no earlier one could.
    var entry = LsmBlock.Seek(payload, key);

    // The key is above every key in the run.
    if (entry >= LsmBlock.EntryCount(payload))
      return null;

    return (low, entry, new PageId(BinaryPrimitives.ReadUInt32LittleEndian(
      LsmBlock.PayloadAt(payload, entry))));
  }

  private byte[] LastKeyOf(PageId pageId)
  {
    using var page = Fix(pageId);
    var payload = page.Bytes.Slice(64);
    return LsmBlock.KeyAt(payload, LsmBlock.EntryCount(payload) - 1);
  }

  /// <summary>
  /// Reads an index block's entries from <paramref name="start"/> onward, stopping
  /// after the first that meets <paramref name="to"/>.
  /// </summary>
  private List<(byte[] LastKey, PageId PageId)> ReadIndexBlockFrom(
    PageId pageId, int start, byte[] to)
  {
    using var page = Fix(pageId);

    var payload = page.Bytes.Slice(64);
    var entries = LsmBlock.EntryCount(payload);

    var results = new List<(byte[] LastKey, PageId PageId)>();

    for (var i = start; i < entries; i++)
    {
      var key = LsmBlock.KeyAt(payload, i);
      results.Add((key, new PageId(BinaryPrimitives.ReadUInt32LittleEndian(
        LsmBlock.PayloadAt(payload, i)))));

      if (to is { Length: > 0 } && key.AsSpan().SequenceCompareTo(to) >= 0)
        break;
    }

    return results;
  }

  /// <summary>A data block's qualifying entries, read and released inside the call.</summary>
  private List<(byte[] Key, byte[] Value)> ReadDataBlock(PageId pageId, byte[] from, byte[] to)
  {
    using var page = Fix(pageId);
    return LsmBlock.DecodeRange(page.Bytes.Slice(64), from, to ?? []);
  }

  /// <summary>
  /// Fixes a page, refusing one that does not hold block bytes.
  ///
  /// <para>
  /// A walk down the index over a foreign page would read entries that are not
  /// entries, so an access about to rely on a run's bytes checks the page's type first.
  /// </para>
  /// </summary>
  private PageRef Fix(PageId pageId)
  {
    var page = _pool.Fix(pageId, PageLatchMode.Read);
    var header = new PageHeader(page.Bytes);

    if (header.PageType != PageType.LsmRun)
    {
      // Read before the page goes back to the pool.
      header = new PageHeader(page.Bytes);
      var found = header.PageType;

      // The caller never receives this page, so it is released here before throwing.
      page.Dispose();

      throw new StorageDeviceException(StorageFaultKind.Corrupt, "data",
        $"run {Descriptor.Sequence} names page {pageId.Value}, which holds {found} " +
        "rather than a block");
    }

    return page;
  }
}
