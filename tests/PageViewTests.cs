using Xunit;

namespace Selnorex.WebMini.Tests;

public sealed class PageViewTests
{
    [Fact]
    public void WeReadPagesAreClassifiedByExactHostAndReaderPath()
    {
        Assert.Equal(WeReadPage.Reader, WeReadLayout.Classify(new Uri("https://WEREAD.qq.com/web/reader/abc")));
        Assert.Equal(WeReadPage.Site, WeReadLayout.Classify(new Uri("https://weread.qq.com/web/Reader/abc")));
        Assert.Equal(WeReadPage.Other, WeReadLayout.Classify(new Uri("https://m.weread.qq.com/web/reader/abc")));
        Assert.Equal(WeReadPage.Other, WeReadLayout.Classify(null));
    }

    [Fact]
    public void WeReadZoomFitsWidthAndReaderHeightWithinBounds()
    {
        Assert.Equal(0.75, WeReadLayout.Zoom(WeReadPage.Site, 600, 330), 6);
        Assert.Equal(0.6, WeReadLayout.Zoom(WeReadPage.Reader, 600, 330), 6);
        Assert.Equal(1, WeReadLayout.Zoom(WeReadPage.Reader, 1600, 1200));
        Assert.Equal(0.25, WeReadLayout.Zoom(WeReadPage.Site, 100, 100));
        Assert.Equal(1, WeReadLayout.Zoom(WeReadPage.Other, 400, 300));
        Assert.Equal(1, WeReadLayout.Zoom(WeReadPage.Reader, 0, 300));
        Assert.Equal(1, WeReadLayout.Zoom(WeReadPage.Reader, double.PositiveInfinity, 300));
        Assert.Equal(1, WeReadLayout.Zoom(WeReadPage.Site, 400, double.NaN));
    }

    [Fact]
    public void ToolbarHidesOneSecondAfterTheFirstAllowedTick()
    {
        var idle = new ToolbarIdle();
        Assert.False(idle.Update(5000, true));
        Assert.False(idle.Update(5999, true));
        Assert.True(idle.Update(6000, true));
        Assert.False(idle.Update(6100, false));
        Assert.False(idle.Update(6200, true));
        Assert.False(idle.Update(7199, true));
        Assert.True(idle.Update(7200, true));
    }
}
