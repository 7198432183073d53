/*
 * Animates a small ASCII character in the console UI whose pose follows host activity. Each Tick
 * reads HostStats and the ActivityFeed, picks a state by fixed priority, advances that state's
 * frame at its own tick rate, and counts down short timed states before returning to the state
 * they interrupted. The connection flag, feed count and heartbeat time saved at the end of each
 * Tick are what let the next Tick tell new events from old ones, so Tick is meant to run once per
 * UI refresh, before DrawLine. DrawLine then writes one row of the chosen frame, coloring each
 * character from a grid built with ColorRow.
 */
namespace Elvitia.Host.Console.Tui
{
    public class OrcMascot
    {
        /// <summary>
        /// State currently shown. _previousState holds the state it replaced at the last
        /// transition, so a timed state can return to it when its countdown ends.
        /// </summary>
        private OrcAnimationState _state = OrcAnimationState.Idle;
        private OrcAnimationState _previousState = OrcAnimationState.Idle;
        /// <summary>
        /// Index into the current state's frame array. It is reset to 0 on every state change so it
        /// never points past a shorter array.
        /// </summary>
        private int _frameIndex;
        /// <summary>
        /// Ticks spent on the current frame, compared against GetTicksPerFrame to decide when to
        /// flip.
        /// </summary>
        private int _tickCounter;
        /// <summary>
        /// Ticks left before a timed state (Error, ToolRun, Connected, Heartbeat) reverts. A value
        /// of 0 means no countdown, which is what every other state gets.
        /// </summary>
        private int _timedTicksRemaining;

        // State tracking for transition detection
        private bool _previousOrcConnected;
        /// <summary>
        /// Feed size seen at the end of the last Tick; only entries beyond it count as new for
        /// HasNewErrors and HasNewToolRuns. It starts at 0, so every entry already in the feed on
        /// the first Tick is examined.
        /// </summary>
        private int _lastFeedCount;
        /// <summary>
        /// Heartbeat timestamp seen on the last tick. It starts null, so the first non-null
        /// timestamp counts as a new heartbeat.
        /// </summary>
        private DateTime? _lastHeartbeatSent;
        private int _previousActiveInference;

        // Color shortcuts
        private static readonly ConsoleColor? G = ConsoleColor.Green;
        private static readonly ConsoleColor? W = ConsoleColor.White;
        private static readonly ConsoleColor? Y = ConsoleColor.Yellow;
        private static readonly ConsoleColor? R = ConsoleColor.Red;
        private static readonly ConsoleColor? Gr = ConsoleColor.DarkGray;

        /// <summary>
        /// Turns a letter pattern into a per-character color row: G green, W white, Y yellow, R
        /// red, Z dark gray, and any other letter green. For example "GGGWWWWWGGG" colors columns 3
        /// to 7 white, which makes the o.o eyes white in the idle frames.
        /// </summary>
        private static ConsoleColor?[] ColorRow(string pattern)
        {
            var row = new ConsoleColor?[pattern.Length];
            for (int i = 0; i < pattern.Length; i++)
            {
                row[i] = pattern[i] switch
                {
                    'G' => G,
                    'W' => W,
                    'Y' => Y,
                    'R' => R,
                    'Z' => Gr,
                    _ => G
                };
            }
            return row;
        }

        /// <summary>
        /// Each state has an array of frames, and each frame is an array of text rows. DrawLine
        /// reads frames[frame][row] and the color grid at the same indices. A state's frame count
        /// sets its cycle length, since Tick wraps _frameIndex modulo it.
        /// </summary>
        private static readonly string[][] IdleFrames = new[]
        {
            new[]
            {
                "   /\\ /\\   ",
                "  ( o.o )  ",
                "   )   (   ",
                "  /|   |\\  ",
                "   |   |   ",
                "   d   b   ",
            },
            new[]
            {
                "   /\\ /\\   ",
                "  ( o.o )  ",
                "   )   (   ",
                "  /|   |\\  ",
                "   (   )   ",
                "   d   b   ",
            },
        };

        private static readonly string[][] ConnectedFrames = new[]
        {
            new[]
            {
                "   /\\ /\\   ",
                "  ( ^.^ )  ",
                " \\_)   (_/ ",
                "  /|   |\\  ",
                "   |   |   ",
                "   d   b   ",
            },
            new[]
            {
                "  \\/ \\/    ",
                "  ( ^.^ )  ",
                " \\_)   (_/ ",
                "  /|   |\\  ",
                "   |   |   ",
                "   d   b   ",
            },
        };

        /// <summary>
        /// There are three frames here, so at 10 ticks per frame the trailing z's grow from one to
        /// three and restart every 30 ticks.
        /// </summary>
        private static readonly string[][] DisconnectedFrames = new[]
        {
            new[]
            {
                "   /\\ /\\   ",
                "  ( -.- )  ",
                "   )   (   ",
                "  /|   |\\  ",
                "   |   | z ",
                "   d   b   ",
            },
            new[]
            {
                "   /\\ /\\   ",
                "  ( -.- )  ",
                "   )   (   ",
                "  /|   |\\  ",
                "   |   |zz ",
                "   d   b   ",
            },
            new[]
            {
                "   /\\ /\\   ",
                "  ( -.- )  ",
                "   )   (   ",
                "  /|   |\\  ",
                "   |   |zzz",
                "   d   b   ",
            },
        };

        private static readonly string[][] InferringFrames = new[]
        {
            new[]
            {
                " * /\\ /\\   ",
                "  ( o.o )*.",
                "  _)   (_  ",
                "  /|   |\\  ",
                "   |   |   ",
                "   d   b   ",
            },
            new[]
            {
                "  ./\\ /\\ * ",
                "  ( o.o )  ",
                "  _)   (_  ",
                "  /|   |\\  ",
                "   |   |   ",
                "   d   b   ",
            },
            new[]
            {
                "   /\\ /\\  .",
                " *( o.o )  ",
                "  _)   (_* ",
                "  /|   |\\  ",
                "   |   |   ",
                "   d   b   ",
            },
        };

        private static readonly string[][] ErrorFrames = new[]
        {
            new[]
            {
                "    !!!    ",
                "   /\\ /\\   ",
                "  ( O.O )  ",
                "   )   (   ",
                "  /|   |\\  ",
                "   d   b   ",
            },
            new[]
            {
                "    !!!    ",
                "   /\\ /\\   ",
                "  ( o.o )  ",
                "   )   (   ",
                "  /|   |\\  ",
                "   d   b   ",
            },
        };

        private static readonly string[][] HeartbeatFrames = new[]
        {
            new[]
            {
                "   /\\ /\\   ",
                "  ( o.o )  ",
                "   ) ~ (   ",
                "  /|   |\\  ",
                "   |   |   ",
                "   d   b   ",
            },
            new[]
            {
                "   /\\ /\\   ",
                "  ( o.o )  ",
                "   )   (   ",
                "  /|   |\\  ",
                "   |   |   ",
                "   d   b   ",
            },
        };

        private static readonly string[][] ThinkingFrames = new[]
        {
            new[]
            {
                "       ?   ",
                "   /\\ /\\   ",
                "  ( o.o )  ",
                "   )\\\\  (  ",
                "  /|   |\\  ",
                "   d   b   ",
            },
            new[]
            {
                "      ?    ",
                "   /\\ /\\   ",
                "  ( o.o )  ",
                "   )  /(   ",
                "  /|   |\\  ",
                "   d   b   ",
            },
        };

        private static readonly string[][] ToolRunFrames = new[]
        {
            new[]
            {
                "   /\\ /\\   ",
                "  ( o.o )  ",
                "   )   (_ T",
                "  /|   |/  ",
                "   |   |   ",
                "   d   b   ",
            },
            new[]
            {
                "   /\\ /\\   ",
                "  ( o.o )  ",
                " T_)   (   ",
                "   \\|   |\\ ",
                "   |   |   ",
                "   d   b   ",
            },
        };

        // Color maps: each frame has per-line, per-char color grid

        private static readonly ConsoleColor?[][][] IdleColors = new[]
        {
            // Frame 0
            new[]
            {
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGWWWWWGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
            },
            // Frame 1
            new[]
            {
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGWWWWWGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
            },
        };

        private static readonly ConsoleColor?[][][] ConnectedColors = new[]
        {
            new[]
            {
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGWWWWWGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
            },
            new[]
            {
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGWWWWWGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
            },
        };

        /// <summary>
        /// The Z entries line up with the z characters in the matching frame, so only those
        /// characters render dark gray.
        /// </summary>
        private static readonly ConsoleColor?[][][] DisconnectedColors = new[]
        {
            new[]
            {
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGWWWWWGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGZG"),
                ColorRow("GGGGGGGGGGG"),
            },
            new[]
            {
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGWWWWWGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGZZG"),
                ColorRow("GGGGGGGGGGG"),
            },
            new[]
            {
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGWWWWWGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGZZZ"),
                ColorRow("GGGGGGGGGGG"),
            },
        };

        /// <summary>
        /// Some rows here are longer or shorter than their text line. DrawLine reads only indexes
        /// below both lengths and paints characters without an entry green, so the two arrays need
        /// not match exactly.
        /// </summary>
        private static readonly ConsoleColor?[][][] InferringColors = new[]
        {
            new[]
            {
                ColorRow("YYGGGGGGGGG"),
                ColorRow("GGGWWWWWGYY"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
            },
            new[]
            {
                ColorRow("GYGGGGGGGYGGG"),
                ColorRow("GGGWWWWWGGGGG"),
                ColorRow("GGGGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGGGG"),
            },
            new[]
            {
                ColorRow("GGGGGGGGGGGY"),
                ColorRow("YGGWWWWWGGGG"),
                ColorRow("GGGGGGGGGYGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
            },
        };

        private static readonly ConsoleColor?[][][] ErrorColors = new[]
        {
            new[]
            {
                ColorRow("GGGGRRRGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGWWWWWGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
            },
            new[]
            {
                ColorRow("GGGGRRRGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGWWWWWGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
            },
        };

        private static readonly ConsoleColor?[][][] HeartbeatColors = new[]
        {
            new[]
            {
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGWWWWWGGG"),
                ColorRow("GGGGRGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
            },
            new[]
            {
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGWWWWWGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
            },
        };

        private static readonly ConsoleColor?[][][] ThinkingColors = new[]
        {
            new[]
            {
                ColorRow("GGGGGGGYGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGWWWWWGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
            },
            new[]
            {
                ColorRow("GGGGGGYGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGWWWWWGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
            },
        };

        private static readonly ConsoleColor?[][][] ToolRunColors = new[]
        {
            new[]
            {
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGWWWWWGGG"),
                ColorRow("GGGGGGGGGYY"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
            },
            new[]
            {
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGWWWWWGGG"),
                ColorRow("YYGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
                ColorRow("GGGGGGGGGGG"),
            },
        };

        /// <summary>
        /// Reports the state being shown, which may still be a timed state after the condition that
        /// triggered it has passed.
        /// </summary>
        public OrcAnimationState State => _state;
        /// <summary>
        /// Measured on frame 0, row 0 of the current state, so both values can change whenever the
        /// state changes.
        /// </summary>
        public int CurrentFrameHeight => GetFrames(_state)[0].Length;
        public int CurrentFrameWidth => GetFrames(_state)[0][0].Length;

        /// <summary>
        /// Call every TUI tick. Detects state changes and advances animation frame.
        /// Returns true if the visual changed (needs redraw).
        /// </summary>
        public bool Tick(HostStats stats, ActivityFeed feed)
        {
            bool changed = false;
            var detected = DetectState(stats, feed);

            // State transition
            if (detected != _state)
            {
                // A transition restarts the animation from frame 0 and loads the countdown for the
                // new state, which is 0 for persistent states. The interrupted state is remembered
                // so a timed state can return to it.
                _previousState = _state;
                _state = detected;
                _frameIndex = 0;
                _tickCounter = 0;
                _timedTicksRemaining = GetTimedDuration(detected);
                changed = true;
            }

            // Advance frame counter
            _tickCounter++;
            // The transition tick itself counts as the first tick of the new frame. Heartbeat (2
            // ticks per frame) flips on its second tick. Idle alternates every 10 ticks,
            // completing its two-frame cycle every 20.
            int ticksPerFrame = GetTicksPerFrame(_state);
            if (_tickCounter >= ticksPerFrame)
            {
                _tickCounter = 0;
                var frames = GetFrames(_state);
                // Wraps around, so each state loops its frames for as long as it lasts.
                _frameIndex = (_frameIndex + 1) % frames.Length;
                changed = true;
            }

            // Count down timed states
            if (_timedTicksRemaining > 0)
            {
                // The countdown starts on the transition tick, so a 10-tick Heartbeat reverts on
                // the 10th Tick call, counting the one that set it. On expiry the state goes back
                // to the one it interrupted without rechecking stats; the next Tick's DetectState
                // re-evaluates and may switch again. The equality guard falls back to Idle rather
                // than reverting to the same state.
                _timedTicksRemaining--;
                if (_timedTicksRemaining == 0)
                {
                    // Revert to previous persistent state, or Idle
                    _state = _previousState == _state ? OrcAnimationState.Idle : _previousState;
                    _frameIndex = 0;
                    _tickCounter = 0;
                    changed = true;
                }
            }

            // Update tracking state
            _previousOrcConnected = stats.OrcConnected;
            // Saved after detection, so the next Tick compares against this tick's values. This
            // runs even while a timed state blocks detection, so events that arrive during a
            // countdown are absorbed and never trigger a state later.
            _lastFeedCount = feed.Count;
            _lastHeartbeatSent = stats.LastHeartbeatSent;
            _previousActiveInference = stats.ActiveInferenceSessions;

            return changed;
        }

        /// <summary>
        /// Draw a single line of the current frame at the given row and column.
        /// </summary>
        public void DrawLine(int lineIndex, int row, int col)
        {
            // Frame and color arrays are picked from _state on each call, so a line is always
            // drawn from the state as of the last Tick.
            var frames = GetFrames(_state);
            var colors = GetColors(_state);
            // Out-of-range line indexes draw nothing, so callers may loop to a fixed height across
            // states of different sizes.
            if (lineIndex < 0 || lineIndex >= frames[_frameIndex].Length) return;

            var line = frames[_frameIndex][lineIndex];
            // If there is no color grid for this frame or line, lineColors stays null and every
            // character falls back to green.
            var lineColors = _frameIndex < colors.Length && lineIndex < colors[_frameIndex].Length
                ? colors[_frameIndex][lineIndex]
                : null;

            AnsiConsole.MoveTo(row, col);

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // Spaces are written without setting a color, so no style codes are emitted for
                // them.
                if (c == ' ')
                {
                    AnsiConsole.WriteRaw(' ');
                    continue;
                }

                // Null entries in a color row and columns past its end both render green.
                var color = (lineColors != null && i < lineColors.Length)
                    ? lineColors[i] ?? ConsoleColor.Green
                    : ConsoleColor.Green;

                AnsiConsole.SetForeground(color);
                // Red and yellow accents are also bolded so they stand out from the green body.
                if (color == ConsoleColor.Red || color == ConsoleColor.Yellow)
                    AnsiConsole.SetBold();
                AnsiConsole.WriteRaw(c);
                // Reset after every character so a color or bold never carries into the next
                // character or into text drawn after the mascot.
                AnsiConsole.ResetStyle();
            }
        }

        /// <summary>
        /// Chooses the state for this tick. A timed state with ticks left is kept unchanged, so
        /// nothing interrupts it, not even an error. Otherwise the checks run in priority order and
        /// the first match wins: a new error entry, a new tool entry, active inference, a connect
        /// since the last tick, being disconnected, a new heartbeat timestamp, and being connected
        /// with no loaded models. Because _previousOrcConnected starts false, the first Tick that
        /// sees a connection yields Connected unless a higher check matches. For example, while
        /// connected with inference active, a new heartbeat is ignored because Inferring wins.
        /// </summary>
        private OrcAnimationState DetectState(HostStats stats, ActivityFeed feed)
        {
            // Timed states keep their state until the timer expires
            if (_timedTicksRemaining > 0 && IsTimedState(_state))
                return _state;

            // Priority 1: New error
            if (HasNewErrors(feed))
                return OrcAnimationState.Error;

            // Priority 2: Tool execution
            if (HasNewToolRuns(feed))
                return OrcAnimationState.ToolRun;

            // Priority 3: Active inference
            if (stats.ActiveInferenceSessions > 0)
                return OrcAnimationState.Inferring;

            // Priority 4: Just connected
            if (stats.OrcConnected && !_previousOrcConnected)
                return OrcAnimationState.Connected;

            // Priority 5: Disconnected
            if (!stats.OrcConnected)
                return OrcAnimationState.Disconnected;

            // Priority 6: Heartbeat pulse (detect new heartbeat timestamp)
            if (stats.LastHeartbeatSent != null && stats.LastHeartbeatSent != _lastHeartbeatSent)
                return OrcAnimationState.Heartbeat;

            // Priority 7: Active but no models loaded yet
            if (stats.LoadedModels.Count == 0 && stats.OrcConnected)
                return OrcAnimationState.Thinking;

            // Reached only when connected, with no inference, no new feed events, no new
            // heartbeat, and at least one model loaded.
            return OrcAnimationState.Idle;
        }

        /// <summary>
        /// Returns true only if the feed grew since the last tick and one of the newer entries is
        /// at Error level. An unchanged or smaller count skips the scan.
        /// </summary>
        private bool HasNewErrors(ActivityFeed feed)
        {
            int count = feed.Count;
            if (count <= _lastFeedCount) return false;

            var newEntries = feed.GetEntriesSince(_lastFeedCount);
            foreach (var entry in newEntries)
            {
                if (entry.Level == FeedLevel.Error)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same growth check as HasNewErrors. An entry counts as a tool run if its message
        /// contains "tool" or "executing" in any case, so a message such as "Executing request"
        /// also matches. Both checks see the same new entries, because _lastFeedCount is updated
        /// only at the end of Tick.
        /// </summary>
        private bool HasNewToolRuns(ActivityFeed feed)
        {
            int count = feed.Count;
            if (count <= _lastFeedCount) return false;

            var newEntries = feed.GetEntriesSince(_lastFeedCount);
            foreach (var entry in newEntries)
            {
                if (entry.Message.Contains("tool", StringComparison.OrdinalIgnoreCase)
                    || entry.Message.Contains("executing", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Lists the states that pause DetectState while their countdown runs; each one has a
        /// nonzero duration in GetTimedDuration.
        /// </summary>
        private static bool IsTimedState(OrcAnimationState state)
        {
            return state is OrcAnimationState.Error or OrcAnimationState.ToolRun
                or OrcAnimationState.Connected or OrcAnimationState.Heartbeat;
        }

        /// <summary>
        /// Durations are in ticks. Every other state gets 0, which makes it persist until
        /// DetectState picks something else.
        /// </summary>
        private static int GetTimedDuration(OrcAnimationState state)
        {
            return state switch
            {
                OrcAnimationState.Connected => 60,   // ~3 seconds
                OrcAnimationState.Error => 40,        // ~2 seconds
                OrcAnimationState.ToolRun => 40,      // ~2 seconds
                OrcAnimationState.Heartbeat => 10,    // ~0.5 seconds
                _ => 0,
            };
        }

        /// <summary>
        /// Number of ticks each frame stays on screen before Tick advances it. Error, ToolRun,
        /// Connected, Inferring and Thinking use the default of 4.
        /// </summary>
        private static int GetTicksPerFrame(OrcAnimationState state)
        {
            return state switch
            {
                OrcAnimationState.Idle => 10,          // ~0.5s per frame
                OrcAnimationState.Disconnected => 10,
                OrcAnimationState.Heartbeat => 2,      // ~0.1s, quick flash
                _ => 4,                                 // ~0.2s per frame
            };
        }

        /// <summary>
        /// Unknown states fall back to the idle frames, so DrawLine and the size properties always
        /// have frames to index.
        /// </summary>
        private static string[][] GetFrames(OrcAnimationState state)
        {
            return state switch
            {
                OrcAnimationState.Idle => IdleFrames,
                OrcAnimationState.Connected => ConnectedFrames,
                OrcAnimationState.Disconnected => DisconnectedFrames,
                OrcAnimationState.Inferring => InferringFrames,
                OrcAnimationState.Error => ErrorFrames,
                OrcAnimationState.Heartbeat => HeartbeatFrames,
                OrcAnimationState.Thinking => ThinkingFrames,
                OrcAnimationState.ToolRun => ToolRunFrames,
                _ => IdleFrames,
            };
        }

        /// <summary>
        /// The fallback mirrors GetFrames, so frame and color arrays stay paired for any state.
        /// </summary>
        private static ConsoleColor?[][][] GetColors(OrcAnimationState state)
        {
            return state switch
            {
                OrcAnimationState.Idle => IdleColors,
                OrcAnimationState.Connected => ConnectedColors,
                OrcAnimationState.Disconnected => DisconnectedColors,
                OrcAnimationState.Inferring => InferringColors,
                OrcAnimationState.Error => ErrorColors,
                OrcAnimationState.Heartbeat => HeartbeatColors,
                OrcAnimationState.Thinking => ThinkingColors,
                OrcAnimationState.ToolRun => ToolRunColors,
                _ => IdleColors,
            };
        }
    }
}
