namespace Elvitia.Host.Console.Tui
{
    public enum FeedLevel
    {
        Info,
        Warning,
        Error,
        Connection,
    }

    public sealed record ActivityFeedEntry(DateTime Time, FeedLevel Level, string Message);

    /// <summary>
    /// The dashboard's activity log: the last <c>capacity</c> messages. <see cref="Count"/> counts
    /// every message ever added, so a reader that remembers it gets only what came since.
    /// </summary>
    public class ActivityFeed
    {
        private readonly object _gate = new();
        private readonly Queue<ActivityFeedEntry> _entries = new();
        private readonly int _capacity;
        private int _count;

        public ActivityFeed(int capacity)
        {
            _capacity = capacity;
        }

        public int Count
        {
            get { lock (_gate) return _count; }
        }

        public void Add(FeedLevel level, string message)
        {
            lock (_gate)
            {
                _entries.Enqueue(new ActivityFeedEntry(DateTime.Now, level, message));
                _count++;
                while (_entries.Count > _capacity)
                    _entries.Dequeue();
            }
        }

        /// <summary>The kept entries added after the first <paramref name="count"/> messages.</summary>
        public IReadOnlyList<ActivityFeedEntry> GetEntriesSince(int count)
        {
            lock (_gate)
            {
                var firstKept = _count - _entries.Count;
                return _entries.Skip(Math.Max(0, count - firstKept)).ToList();
            }
        }

        /// <summary>As <see cref="GetEntriesSince(int)"/>, with <see cref="Count"/> read under the same lock.</summary>
        public IReadOnlyList<ActivityFeedEntry> GetEntriesSince(int count, out int total)
        {
            lock (_gate)
            {
                total = _count;
                return GetEntriesSince(count);
            }
        }
    }

    /// <summary>Console output turned into feed lines, one per written line.</summary>
    public class ActivityFeedTextWriter : TextWriter
    {
        private readonly ActivityFeed _feed;
        private readonly System.Text.StringBuilder _line = new();

        public ActivityFeedTextWriter(ActivityFeed feed)
        {
            _feed = feed;
        }

        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;

        public override void Write(char value)
        {
            lock (_line)
            {
                if (value == '\n')
                {
                    var text = _line.ToString().TrimEnd('\r');
                    _line.Clear();
                    if (!string.IsNullOrWhiteSpace(text))
                        _feed.Add(FeedLevel.Info, text);
                }
                else
                {
                    _line.Append(value);
                }
            }
        }
    }
}
