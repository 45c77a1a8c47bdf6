using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace Selnorex.WebMini;

/// <summary>The document's own scroll, in CSS pixels.</summary>
internal readonly record struct PageScrollOffset(double X, double Y);

/// <summary>
/// Places the web view on the clipping frame: fitted to the frame, or cropped, where the web view
/// keeps the size it had when the crop began and the frame shows the panned part of it.
/// </summary>
internal sealed class PageCrop
{
    readonly WebView2CompositionControl web;
    Size frameSize, kept, size;
    Point offset;

    public PageCrop(WebView2CompositionControl web)
    {
        this.web = web;
    }

    public bool IsFitted { get; private set; } = true;
    public PageScrollOffset PageScroll { get; set; }

    /// <summary>The pan now placed, in control pixels, after the clamp.</summary>
    public Point Pan { get; private set; }

    /// <summary>The wanted pan in control pixels; it is clamped when placed.</summary>
    public Point Offset
    {
        get => offset;
        set
        {
            offset = value;
            Place();
        }
    }

    /// <summary>The crop keeps the size the web view has now, which is the last fitted frame size.</summary>
    public void SetCropped(bool cropped)
    {
        if (cropped && IsFitted) kept = frameSize;
        IsFitted = !cropped;
    }

    public void Apply(double width, double height, bool flush)
    {
        frameSize = new Size(Math.Max(0, width), Math.Max(0, height));
        size = IsFitted ? frameSize : kept;
        web.Width = size.Width;
        web.Height = size.Height;
        Place();
        // Flush lets the new size take effect before the caller measures the page again.
        if (flush) web.UpdateLayout();
        if (web.CoreWebView2 is { } core)
            _ = core.ExecuteScriptAsync(string.Create(CultureInfo.InvariantCulture,
                $"scrollTo({PageScroll.X}, {PageScroll.Y})"));
    }

    void Place()
    {
        // The pan never shows past the web view's edge; a web view no larger than the frame has
        // no pan at all.
        Pan = new Point(Math.Clamp(offset.X, 0, Math.Max(0, size.Width - frameSize.Width)),
            Math.Clamp(offset.Y, 0, Math.Max(0, size.Height - frameSize.Height)));
        Canvas.SetLeft(web, -Pan.X);
        Canvas.SetTop(web, -Pan.Y);
    }
}
