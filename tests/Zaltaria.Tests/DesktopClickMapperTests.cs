using Zaltaria.Abstractions.Desktop;
using Zaltaria.Abstractions.Identity;

namespace Zaltaria.Tests;

public class DesktopClickMapperTests
{
    /// <summary>
    /// Work area equals bounds. The screen at x 0 is marked primary.
    /// </summary>
    private static DisplayInfo Screen(string id, int x, int w, int h) =>
        new(id, new RectInt(x, 0, w, h), new RectInt(x, 0, w, h), 96, 96, 1, id, x == 0, "luid", 0);

    // Two monitors of different heights leave a hole under the smaller one.
    private static readonly DisplayLayout Layout = new(1, new RectInt(0, 0, 3840, 1440),
        [Screen("a", 0, 1920, 1080), Screen("b", 1920, 1920, 1440)]);

    [Fact]
    public void ClickOnScaledFrame_MapsBackToDesktopPixel()
    {
        // The far corner of an encoded frame lands on the last pixel of the screen, not past it.
        var p = DesktopClickMapper.Map(Layout, DesktopViewMode.One, "b", 1.0, 1.0, 2, 2, null, null);
        Assert.Equal(new MappedDesktopPoint(3839, 1439, "b"), p);
        var mid = DesktopClickMapper.Map(Layout, DesktopViewMode.One, "a", 0.5, 0.5, 2, 2, null, null);
        // 0.5 of screen a's 1920 × 1080 gives 960,540.
        Assert.Equal(new MappedDesktopPoint(960, 540, "a"), mid);
    }

    [Fact]
    public void AllView_PointInGapBetweenScreens_Throws()
    {
        var ex = Assert.Throws<DesktopInputException>(() =>
            DesktopClickMapper.Map(Layout, DesktopViewMode.All, "a", 0.1, 0.95, 1, 1, null, null));
        Assert.Equal("phys_required", ex.Error);
        Assert.Equal("stale_layout", Assert.Throws<DesktopInputException>(() => DesktopClickMapper.FindScreen(Layout, "gone")).Error);
    }

    [Fact]
    public void PhysicalPointOffChosenScreen_FallsBackToFraction()
    {
        // The physical point 2500,10 lies on screen b, not the chosen a, so the fraction 0,0 is
        // used and gives a's origin.
        var p = DesktopClickMapper.Map(Layout, DesktopViewMode.One, "a", 0, 0, 1, 1, 2500, 10);
        Assert.Equal(new MappedDesktopPoint(0, 0, "a"), p);
    }
}
