using System;

namespace Zaltaria.Abstractions.Desktop;

/// <summary>
/// How the desktop host *encodes* — resolution rail and JPEG quality. Process-global, mutable behind a lock.
///
/// The default is <b>auto</b>: an adaptive rung that starts at the top — pixel-sharpest — and steps down
/// under sustained slow captures, and back up after a healthy streak. Explicit picks pin the rung and
/// disable the ladder.
/// </summary>
public static class DesktopEncodeSettings
{
    /// <summary>
    /// Each getter takes the lock separately, so reading Preset, JpegQuality and MaxEdgePx in turn
    /// can see different rungs; compare Revision to detect a change in between.
    /// </summary>
    public static DesktopEncodePreset Preset { get { lock (Gate) return _preset; } }
    public static int JpegQuality { get { lock (Gate) return _jpeg; } }
    public static int MaxEdgePx { get { lock (Gate) return _edge; } }

    #region Adaptive rung

    /// <summary>
    /// The control command that sets this. Its values are <see cref="TryParse"/>'s words.
    /// </summary>
    public const string CommandKey = "quality";

    /// <summary>Index of the top rung (low = 0, med = 1, hi = 2).</summary>
    private const int TopStep = 2;

    /// <summary>One ladder step down when a capture averages slower than this.</summary>
    private const double SlowCaptureMs = 180;

    /// <summary>A step up needs captures averaging faster than this.</summary>
    private const double HealthyCaptureMs = 60;

    /// <summary>
    /// Four consecutive healthy windows of 12 captures each, so at least 48 fast captures, before a
    /// step up.
    /// </summary>
    private const int HealthyHoldTicks = 4;
    private const double SlowCooldownSeconds = 4;

    private static int _step = TopStep;
    private static double _elapsedMs;
    private static int _ticks;
    private static int _healthy;
    private static DateTime _lastAutoUtc = DateTime.UtcNow;

    /// <summary>The rung currently in force.</summary>
    public static string Label { get { lock (Gate) return _preset == DesktopEncodePreset.Auto ? "auto/" + NameOfStep(_step) : NameOf(_preset); } }

    /// <summary>Auto, which is the default and the reset.</summary>
    public static void Reset() => TryApply("auto");

    /// <summary>The single entry point for explicit picks.</summary>
    public static bool TryApply(string? raw)
    {
        if (!TryParse(raw, out var p)) return false;
        lock (Gate)
        {
            _preset = p;
            // An explicit pick pins its rung, and Auto restarts from the top.
            _step = p switch { DesktopEncodePreset.Low => 0, DesktopEncodePreset.Med => 1, _ => TopStep };
            ApplyStepUnlocked();
            _revision++;
            _elapsedMs = 0;
            _ticks = 0;
            _healthy = 0;
            // MinValue clears the cooldown, so the first slow window after a change can step down
            // at once.
            _lastAutoUtc = DateTime.MinValue;
        }
        return true;
    }

    /// <summary>
    /// Feed the average: once per capture, evaluated every 12 samples. A *degradation* backs off one rung
    /// with a cooldown; a *recovery* needs a healthy streak, so the picture does not flap across the boundary.
    /// Pinned rungs are ignored entirely.
    /// </summary>
    public static void NoteCapture(TimeSpan elapsed)
    {
        lock (Gate)
        {
            if (_preset != DesktopEncodePreset.Auto) return;
            _elapsedMs += Math.Max(0, elapsed.TotalMilliseconds);
            _ticks++;
            // Samples are grouped in windows of 12; only the window average is judged, not single
            // captures.
            if (_ticks < 12) return;
            var avg = _elapsedMs / _ticks;
            _elapsedMs = 0;
            _ticks = 0;
            var now = DateTime.UtcNow;
            // With _step > 1, auto only drops from hi to med and never reaches low; low is
            // reachable only when picked explicitly.
            if (avg > SlowCaptureMs && _step > 1)
            {
                _healthy = 0;
                // Inside the 4-second cooldown, the slow window is dropped and nothing changes.
                // Unlike a step up, it is not deferred.
                if ((now - _lastAutoUtc).TotalSeconds < SlowCooldownSeconds) return;
                _step--;
            }
            else if (avg < HealthyCaptureMs && _step < TopStep)
            {
                _healthy++;
                if (_healthy < HealthyHoldTicks) return;
                _step++;
                _healthy = 0;
            }
            else
            {
                // An in-between or boundary average breaks the healthy streak, so recovery needs
                // consecutive fast windows.
                _healthy = 0;
                return;
            }
            ApplyStepUnlocked();
            _revision++;
            // A step up also restarts the cooldown, so a slow window right after recovering cannot
            // step down at once.
            _lastAutoUtc = now;
        }
    }

    private static void ApplyStepUnlocked()
    {
        switch (_step)
        {
            // Rung table as JPEG quality / max edge: low 50/1280, med 65/1600, hi 75/1920. Any
            // other step value maps to hi.
            case 0: _jpeg = 50; _edge = 1280; return;
            case 1: _jpeg = 65; _edge = 1600; return;
            default: _jpeg = 75; _edge = 1920; return;
        }
    }

    #endregion

    private static readonly object Gate = new();
    private static DesktopEncodePreset _preset = DesktopEncodePreset.Auto;
    /// <summary>
    /// These must match ApplyStepUnlocked's top rung, since the initial state never calls it.
    /// </summary>
    private static int _jpeg = 75, _edge = 1920; // start at the top rung
    private static int _revision = 1;

    /// <summary>
    /// Moves on every applied change, preset or rung, so a host can notice an encode change between frames
    /// by comparing this one integer.
    /// </summary>
    public static int Revision { get { lock (Gate) return _revision; } }

    /// <summary>
    /// The closed vocabulary, and the one place its words live.
    /// </summary>
    public static bool TryParse(string? raw, out DesktopEncodePreset preset)
    {
        // On failure preset is Hi, but callers must go by the return value.
        preset = DesktopEncodePreset.Hi;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        switch (raw.Trim().ToLowerInvariant())
        {
            case "auto": preset = DesktopEncodePreset.Auto; return true;
            // The numeric words are accepted aliases only; they are not the JPEG quality actually
            // applied (low uses 50, not 35).
            case "low" or "35": preset = DesktopEncodePreset.Low; return true;
            case "med" or "55" or "medium": preset = DesktopEncodePreset.Med; return true;
            case "high" or "hi" or "75": preset = DesktopEncodePreset.Hi; return true;
            default: return false;
        }
    }

    private static string NameOf(DesktopEncodePreset p) => p switch
    {
        DesktopEncodePreset.Auto => "auto",
        DesktopEncodePreset.Low => "low",
        DesktopEncodePreset.Med => "med",
        _ => "hi",
    };

    private static string NameOfStep(int step) => step <= 0 ? "low" : step == 1 ? "med" : "hi";
}
