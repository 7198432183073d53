using Elvitia.Host.Console.Background;
using Elvitia.Host.Core.CommandServices.Containers;
using Elvitia.Host.Core.Services;
using Elvitia.Host.Core.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Elvitia.Host.Console.Tui
{
    /// <summary>
    /// The host's foreground screen while it serves: Orc connection, heartbeat, open inference
    /// sessions, loaded models, the mascot and the activity feed, redrawn every 50 ms tick. Returns
    /// when the host is stopping or (where the console has input) on Q or Esc. With redirected
    /// output the feed is written as plain lines instead. It starts once a secret key is set.
    /// </summary>
    public class DashboardScreen
    {
        private readonly IServiceProvider _services;
        private readonly ActivityFeed _feed;
        private readonly OrcMascot _mascot = new();

        public DashboardScreen(IServiceProvider services, ActivityFeed feed)
        {
            _services = services;
            _feed = feed;
        }

        public void Run()
        {
            var stopping = _services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;

            // While no secret key is set, the setup wizard owns the console.
            var settings = _services.GetService<ISettingsService>();
            // Polls every 100 ms and returns without drawing if the host stops first. With no
            // ISettingsService registered it does not wait.
            while (settings is not null && string.IsNullOrWhiteSpace(settings.Settings.Host?.SecretKey))
            {
                if (stopping.WaitHandle.WaitOne(100)) return;
            }

            // Redirected output gets no cursor moves or alternate screen, only timestamped lines.
            if (System.Console.IsOutputRedirected)
            {
                RunPlain(stopping);
                return;
            }

            // VT processing must be on before any escape is written. The flush makes the screen
            // switch before the first frame.
            AnsiConsole.EnableWindowsVt100();
            AnsiConsole.EnableAlternateBuffer();
            AnsiConsole.HideCursor();
            AnsiConsole.Flush();
            try
            {
                RunLoop(stopping);
            }
            finally
            {
                // Runs even if RunLoop throws, so the terminal gets its cursor, normal screen and
                // style back.
                AnsiConsole.ShowCursor();
                AnsiConsole.DisableAlternateBuffer();
                AnsiConsole.ResetStyle();
                AnsiConsole.Flush();
            }
        }

        private void RunLoop(CancellationToken stopping)
        {
            // Console.KeyAvailable throws when input is redirected, so keys are read only from a
            // real console.
            var readKeys = !System.Console.IsInputRedirected;
            int prevW = 0, prevH = 0, shownFeed = -1;
            while (!stopping.IsCancellationRequested)
            {
                if (readKeys)
                {
                    // Drains every pending key on each tick; keys other than Q and Esc are
                    // dropped.
                    while (System.Console.KeyAvailable)
                    {
                        var key = System.Console.ReadKey(intercept: true);
                        if (key.Key is ConsoleKey.Q or ConsoleKey.Escape) return;
                    }
                }

                var stats = ReadStats();
                // The mascot advances on every tick, even when nothing is redrawn; Tick reports
                // whether its frame changed.
                var changed = _mascot.Tick(stats, _feed);
                int w = System.Console.WindowWidth, h = System.Console.WindowHeight;
                // After a resize, old text would stay at its old positions, so the whole screen is
                // cleared and redrawn.
                if (w != prevW || h != prevH)
                {
                    prevW = w;
                    prevH = h;
                    AnsiConsole.ClearScreen();
                    changed = true;
                }
                // Redraws only when the mascot frame, the window or the feed changed. shownFeed
                // starts at -1, which Count never equals, so the first tick always draws.
                if (changed || _feed.Count != shownFeed)
                {
                    shownFeed = _feed.Count;
                    Draw(w, h, stats, readKeys);
                }
                stopping.WaitHandle.WaitOne(50);
            }
        }

        private void RunPlain(CancellationToken stopping)
        {
            // The count comes from the same lock as the entries, so no message is written twice or
            // skipped. Messages dropped from the feed before a read are never shown.
            var shown = 0;
            while (true)
            {
                var entries = _feed.GetEntriesSince(shown, out var count);
                foreach (var entry in entries)
                    AnsiConsole.WriteRaw($"{entry.Time:HH:mm:ss} {entry.Level,-10} {entry.Message}{Environment.NewLine}");
                shown = count;
                AnsiConsole.Flush();
                // Checked after the flush, so messages added before stopping are still written.
                if (stopping.IsCancellationRequested) return;
                stopping.WaitHandle.WaitOne(200);
            }
        }

        private HostStats ReadStats()
        {
            // Services that are not registered come back null, and each field then falls back to
            // an empty value.
            var models = _services.GetService<ModelService>();
            return new HostStats
            {
                OrcConnected = _services.GetService<OrcContainer>()?.IsConnected ?? false,
                LastHeartbeatSent = _services.GetServices<IHostedService>().OfType<HeartbeatBackgroundService>().FirstOrDefault()?.LastHeartbeatSent,
                ActiveInferenceSessions = _services.GetService<InferenceService>()?.OpenSessionCount ?? 0,
                LoadedModels = models is null
                    ? Array.Empty<string>()
                    : LoadedModelHeartbeat.GetLoadedModels(models.LocalModels).Select(m => m.AIModel.Name).ToList(),
            };
        }

        private void Draw(int w, int h, HostStats stats, bool readKeys)
        {
            // Leaves room for the mascot plus 4 columns, e.g. w 80 and a frame 20 wide give 56.
            var textW = Math.Max(0, w - _mascot.CurrentFrameWidth - 4);
            AnsiConsole.SetBold();
            // 14 is the length of " Elvitia Host ".
            AnsiConsole.WriteAt(0, 0, " Elvitia Host ", Math.Min(w, 14));
            AnsiConsole.ResetStyle();

            AnsiConsole.WriteAtColored(2, 1, stats.OrcConnected ? "Orc: connected" : "Orc: disconnected",
                stats.OrcConnected ? ConsoleColor.Green : ConsoleColor.Red, textW);
            AnsiConsole.WriteAt(3, 1, "Last heartbeat: " + (stats.LastHeartbeatSent?.ToLocalTime().ToString("HH:mm:ss") ?? "-"), textW);
            AnsiConsole.WriteAt(4, 1, $"Inference sessions: {stats.ActiveInferenceSessions}", textW);
            AnsiConsole.WriteAt(5, 1, "Loaded models: " + (stats.LoadedModels.Count == 0 ? "none" : string.Join(", ", stats.LoadedModels)), textW);

            var mascotCol = Math.Max(0, w - _mascot.CurrentFrameWidth - 2);
            for (int line = 0; line < 6; line++)
            {
                // The mascot area is blanked first because frames can differ in width. Math.Min
                // keeps the blank inside the window.
                AnsiConsole.WriteAt(2 + line, mascotCol, new string(' ', Math.Min(_mascot.CurrentFrameWidth + 2, w - mascotCol)));
                _mascot.DrawLine(line, 2 + line, mascotCol);
            }

            const int feedTop = 9;
            // The feed runs from row 9 down to row h-3; the last row holds the key hint. For
            // example, h 30 gives 19 rows.
            var feedRows = Math.Max(0, h - feedTop - 2);
            AnsiConsole.SetDim();
            AnsiConsole.WriteAt(feedTop - 1, 1, "Activity", Math.Max(0, w - 1));
            AnsiConsole.ResetStyle();
            // The newest feedRows messages: with 50 added and 19 rows, messages 31 to 49.
            var entries = _feed.GetEntriesSince(Math.Max(0, _feed.Count - feedRows));
            for (int row = 0; row < feedRows; row++)
            {
                if (row >= entries.Count)
                {
                    // Unused rows are blanked so lines from an earlier frame disappear.
                    AnsiConsole.WriteAt(feedTop + row, 0, "", w);
                    continue;
                }
                var entry = entries[row];
                var color = entry.Level switch
                {
                    FeedLevel.Error => ConsoleColor.Red,
                    FeedLevel.Warning => ConsoleColor.Yellow,
                    FeedLevel.Connection => ConsoleColor.Cyan,
                    _ => ConsoleColor.Gray,
                };
                // Padded to the full width so a shorter line covers the previous one.
                AnsiConsole.WriteAtColored(feedTop + row, 0, $" {entry.Time:HH:mm:ss} {entry.Message}", color, w);
            }

            if (readKeys)
            {
                AnsiConsole.SetDim();
                AnsiConsole.WriteAt(h - 1, 1, "Q/Esc:Quit", Math.Max(0, w - 1));
                AnsiConsole.ResetStyle();
            }
            AnsiConsole.Flush();
        }
    }
}
