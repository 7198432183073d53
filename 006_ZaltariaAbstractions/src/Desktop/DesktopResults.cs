/*
 * Enums for desktop session modes, view scopes, input kinds, codecs and encode presets; each
 * enum's first member (Observe, One, Move, Jpeg, Auto) is its default value.
 */
namespace Zaltaria.Abstractions.Desktop;

public enum DesktopSessionMode
{
    Observe,
    Control
}

public enum DesktopViewMode
{
    One,
    All
}

public enum DesktopInputType
{
    Move,
    Down,
    Up,
    Wheel,
    Key,
    Text,
    SetDisplay,
    FocusWindow,
    SetBounds
}

public enum DesktopCodec
{
    Jpeg,
    Webp,
    H264Annex
}

public enum DesktopEncodePreset
{
    Auto,
    Low,
    Med,
    Hi
}
