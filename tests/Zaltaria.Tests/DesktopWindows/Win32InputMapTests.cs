using Zaltaria.Abstractions.Identity;
using Zaltaria.Desktop.Windows;

namespace Zaltaria.Tests.DesktopWindows;

public class Win32InputMapTests
{
    [Fact]
    public void Key_names_map_to_virtual_keys()
    {
        Assert.Equal((ushort)0x41, Win32InputMap.VirtualKey("a"));
        Assert.Equal((ushort)0x41, Win32InputMap.VirtualKey("A"));
        Assert.Equal((ushort)0x37, Win32InputMap.VirtualKey("7"));
        Assert.Equal((ushort)0x0D, Win32InputMap.VirtualKey("Enter"));
        Assert.Equal((ushort)0x25, Win32InputMap.VirtualKey("ArrowLeft"));
        Assert.Equal((ushort)0x11, Win32InputMap.VirtualKey("ctrl"));
        Assert.Equal((ushort)0x70, Win32InputMap.VirtualKey("F1"));
        Assert.Equal((ushort)0x87, Win32InputMap.VirtualKey("f24"));
        Assert.Null(Win32InputMap.VirtualKey("f25"));
        Assert.Null(Win32InputMap.VirtualKey("/"));
        Assert.True(Win32InputMap.IsExtended(0x25));
        Assert.False(Win32InputMap.IsExtended(0x41));
    }

    [Fact]
    public void Absolute_coordinates_land_back_on_the_same_pixel()
    {
        // A second monitor left of the primary puts the virtual desktop's origin at a negative x.
        var desk = new RectInt(-1280, 0, 3200, 1080);
        foreach (var (x, y) in new[] { (-1280, 0), (-1, 517), (0, 0), (1919, 1079), (333, 1) })
        {
            var (ax, ay) = Win32InputMap.ToAbsolute(x, y, desk);
            // Windows maps a back to a pixel as (a * size) >> 16.
            Assert.Equal(x, desk.X + (int)((long)ax * desk.Width >> 16));
            Assert.Equal(y, desk.Y + (int)((long)ay * desk.Height >> 16));
        }
        // Points off the desktop go to its edge.
        var screen = new RectInt(0, 0, 1920, 1080);
        Assert.Equal(Win32InputMap.ToAbsolute(0, 1079, screen), Win32InputMap.ToAbsolute(-5000, 99999, screen));
    }
}
