/*
 * Draws WPF scrollbars beside a WebView2 page and scrolls the page from them. An injected style
 * turns off the page's own overflow scrolling, and a capture-phase wheel listener cancels wheel
 * scrolling except over form-like or focusable elements. A DispatcherTimer drives Pump, which runs
 * a script to measure the viewport, content size, scroll position and the page's own overflow.
 * Pump re-injects the style when needed, splits each axis into root scroll and crop pan, applies
 * them through PageCrop and updates the bars. Input calls Wake to run fast ticks for a short
 * burst. SetActive and NewDocument bump epoch, so a pass still running from an older state hides
 * the bars instead of applying stale results.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Selnorex.WebMini;

/// <summary>External edge scrollbars driven by the document's own measured viewport.</summary>
internal sealed class PageEdgeScroll
{
    static readonly Thickness NoGutter = new(0);
    const double Gutter = 21; // one scrollbar plus its sub-pixel/DPI border allowance
    static readonly TimeSpan InteractiveInterval = TimeSpan.FromMilliseconds(100);
    static readonly TimeSpan IdleInterval = TimeSpan.FromMilliseconds(600);
    readonly WebView2CompositionControl web;
    readonly Grid viewport;
    readonly Canvas frame;
    readonly string styleId = "webmini-scroll-" + Guid.NewGuid().ToString("N");
    readonly PageCrop crop;
    readonly ScrollBar horizontal, vertical;
    /// <summary>
    /// The timer's IsEnabled doubles as the "active and not paused" switch that the handlers and
    /// Wake check before doing anything.
    /// </summary>
    readonly DispatcherTimer timer = new() { Interval = InteractiveInterval };
    /// <summary>
    /// TickCount64 deadline set by Wake; once it passes, Pump's finally block drops the timer to
    /// IdleInterval.
    /// </summary>
    long interactiveUntil;
    /// <summary>
    /// updating mutes ValueChanged while Show writes bar values, busy keeps passes from overlapping
    /// across awaits, and styled records whether the current document already has the injected
    /// style.
    /// </summary>
    bool documentActive, updating, busy, styled;
    /// <summary>
    /// Incremented on every effective SetActive change; Pump compares a captured copy after each
    /// await to detect a switch mid-pass.
    /// </summary>
    int epoch;
    /// <summary>
    /// hasRange is true when either axis can scroll more than half a unit, and fading is true while
    /// the opacity animation is attached.
    /// </summary>
    bool autoHide, hasRange, fading, dragging;
    /// <summary>
    /// Tick of the last reveal; null while the bars are hidden, so UpdateIdle never starts a fade
    /// from that state.
    /// </summary>
    long? lastActivity;
    /// <summary>
    /// Expected value of the style element's wheelSequence data attribute; a different measured
    /// value means the style was replaced or re-created, so Pump injects again.
    /// </summary>
    long wheelSequence;
    /// <summary>
    /// Total position requested from a bar (root scroll plus pan); it stays in force for later
    /// passes until deactivation clears it, and null keeps the page's current position.
    /// </summary>
    double? targetX, targetY;
    Axis x, y;

    public PageEdgeScroll(Grid viewport, Canvas frame, WebView2CompositionControl web, PageCrop crop)
    {
        this.viewport = viewport; this.frame = frame; this.web = web; this.crop = crop;
        horizontal = NewBar(Orientation.Horizontal, "网页水平滚动条");
        vertical = NewBar(Orientation.Vertical, "网页垂直滚动条");
        horizontal.Height = vertical.Width = 16;
        horizontal.VerticalAlignment = VerticalAlignment.Bottom;
        vertical.HorizontalAlignment = HorizontalAlignment.Right;
        horizontal.ValueChanged += (_, e) =>
        {
            // Values written by Show arrive with updating set and are ignored, so only user
            // changes set a target and force an immediate pass.
            if (!updating && timer.IsEnabled) { targetX = e.NewValue; Wake(); Pump(); }
        };
        vertical.ValueChanged += (_, e) =>
        {
            if (!updating && timer.IsEnabled) { targetY = e.NewValue; Wake(); Pump(); }
        };
        // Registered with handledEventsToo, so wheel input the WebView marks handled still wakes
        // the timer and reveals auto-hidden bars.
        viewport.AddHandler(Mouse.PreviewMouseWheelEvent, new MouseWheelEventHandler((_, _) => { Wake(); RevealPair(); }), true);
        viewport.AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler((_, _) => Wake()), true);
        viewport.SizeChanged += (_, _) => Wake();
        web.SizeChanged += (_, _) => Wake();
        timer.Tick += (_, _) => Pump();
    }

    ScrollBar NewBar(Orientation orientation, string name)
    {
        // Not focusable, so clicking a bar leaves keyboard focus in the page.
        var bar = new ScrollBar { Orientation = orientation, SmallChange = 32, Focusable = false, Visibility = Visibility.Collapsed };
        bar.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => { dragging = true; RevealPair(); }), true);
        bar.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => { dragging = false; RevealPair(); }), true);
        bar.LostMouseCapture += (_, _) => dragging = false;
        AutomationProperties.SetName(bar, name);
        viewport.Children.Add(bar);
        return bar;
    }

    public void Wake()
    {
        if (!timer.IsEnabled) return;
        // A 550 ms burst covers about five to six ticks at the 100 ms interactive interval before
        // Pump falls back to 600 ms.
        interactiveUntil = Environment.TickCount64 + 550;
        if (timer.Interval != InteractiveInterval) timer.Interval = InteractiveInterval;
    }

    public void SetActive(bool active, bool paused = false)
    {
        bool wanted = active && !paused;
        // paused keeps documentActive true but stops the timer, and it does not hide the bars,
        // because only a false active clears targets and hides.
        if (documentActive == active && timer.IsEnabled == wanted) return;
        documentActive = active;
        epoch++;
        timer.IsEnabled = wanted;
        if (wanted)
        {
            Wake();
            Pump();
        }
        else if (!active)
        {
            // Clearing targets keeps a later document from inheriting the previous bar position.
            targetX = targetY = null;
            HideBars();
        }
    }

    public void NewDocument()
    {
        SetActive(false);
        // Clearing styled forces the next pass to inject into the new document, whatever sequence
        // it reports.
        styled = false;
        wheelSequence = 0;
    }

    public void SetAutoHide(bool enabled)
    {
        if (autoHide == enabled) return;
        autoHide = enabled;
        HideBars();
        Wake();
        Pump();
    }

    void HideBars()
    {
        hasRange = dragging = false;
        SetPairVisible(false);
        // Without bars, the frame gets no right and bottom gutter.
        frame.Margin = NoGutter;
    }

    void SetPairVisible(bool visible)
    {
        if (fading)
        {
            // Passing null detaches the animation, so the plain Opacity assignment below takes
            // effect again.
            horizontal.BeginAnimation(UIElement.OpacityProperty, null);
            vertical.BeginAnimation(UIElement.OpacityProperty, null);
            fading = false;
        }
        // With auto-hide off, opacity stays 1 and Visibility alone hides the bars; with it on,
        // hidden bars also sit at opacity 0.
        horizontal.Opacity = vertical.Opacity = visible || !autoHide ? 1 : 0;
        horizontal.Visibility = vertical.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) lastActivity = null;
    }

    void RevealPair()
    {
        if (!timer.IsEnabled || !autoHide || !hasRange) return;
        lastActivity = Environment.TickCount64;
        // Only the horizontal bar is checked, because SetPairVisible always sets both bars
        // together.
        if (horizontal.Visibility != Visibility.Visible || fading) SetPairVisible(true);
    }

    public void UpdateIdle(bool atEdge)
    {
        if (!autoHide || !hasRange) return;
        if (atEdge || dragging || horizontal.IsMouseCaptureWithin || vertical.IsMouseCaptureWithin || horizontal.IsMouseOver || vertical.IsMouseOver)
        {
            RevealPair();
            return;
        }
        // A fade starts only after 1000 ms without activity; the pass after the 200 ms animation
        // has held opacity at 0 collapses both bars.
        if (lastActivity is not { } last || Environment.TickCount64 - last < 1000) return;
        if (!fading)
        {
            var animation = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200));
            horizontal.BeginAnimation(UIElement.OpacityProperty, animation);
            vertical.BeginAnimation(UIElement.OpacityProperty, animation);
            fading = true;
        }
        else if (horizontal.Opacity == 0)
        {
            SetPairVisible(false);
        }
    }

    /// <summary>
    /// Per-axis snapshot in page units: RootMax is the document's remaining scroll, CropMax is how
    /// far the crop can pan inside the layout viewport, and View is the visible span.
    /// </summary>
    readonly record struct Axis(double RootMax, double Scale, double View, double CropMax, double Root, double Pan)
    {
        public static Axis Read(double content, double layout, double backing, double visible, double root, double pan, bool allowRoot)
        {
            // Example: innerWidth 1000 and web.ActualWidth 1250 give scale 1.25. A frame width of
            // 800 gives View min(1250,800)/1.25 = 640 and CropMax 360, and scrollWidth 3000 gives
            // RootMax 2000.
            double scale = backing / layout;
            double viewport = Math.Min(backing, visible) / scale;
            return new(allowRoot ? Math.Max(0, content - layout) : 0, scale, viewport,
                Math.Max(0, layout - viewport), allowRoot ? root : 0, pan / scale);
        }

        /// <summary>Root affordances have priority: visual-only pan claims only the leftover remote scroll.</summary>
        public (double Root, double Pan) Resolve(double? target)
        {
            // Without a target, the current root offset is kept and the pan is converted back to
            // WPF units.
            if (target is not { } t) return (Root, Pan * Scale);
            // Example with Pan 100, RootMax 2000 and CropMax 360: target 500 gives root 400 and
            // keeps pan 100. Target 2200 caps root at 2000 and pans 200, returning 250 after
            // scaling by 1.25.
            double root = Math.Clamp(t - Pan, 0, RootMax);
            double pan = Math.Clamp(t - root, 0, CropMax);
            return (root, pan * Scale);
        }

        public void Show(ScrollBar bar)
        {
            // One bar spans both root scroll and crop pan, so its value is their sum.
            bar.Maximum = RootMax + CropMax;
            bar.ViewportSize = bar.LargeChange = View;
            bar.Value = Math.Clamp(Root + Pan, 0, bar.Maximum);
        }
    }

    /// <summary>
    /// Items 0–5 are read as numbers, 6–7 as flags and 8 as the injected style's sequence number.
    /// The flags are read with the injected style switched off, so they tell the page's own
    /// overflow; when the root element's overflow is visible, the body's overflow decides whether
    /// root scrolling counts.
    /// </summary>
    string Measure => "(() => {\n" +
        "  const el = document.scrollingElement;\n" +
        "  if (!el) return null;\n" +
        "  const style = document.getElementById('" + styleId + "');\n" +
        "  if (style) style.disabled = true;\n" +
        "  let css = getComputedStyle(document.documentElement);\n" +
        "  if (css.overflowX === 'visible' && css.overflowY === 'visible' && document.body)\n" +
        "    css = getComputedStyle(document.body);\n" +
        "  const allows = value => value !== 'hidden' && value !== 'clip';\n" +
        "  const allowX = allows(css.overflowX), allowY = allows(css.overflowY);\n" +
        "  if (style) style.disabled = false;\n" +
        "  return [innerWidth, innerHeight, el.scrollWidth, el.scrollHeight, scrollX, scrollY,\n" +
        "          allowX, allowY, Number(style?.dataset.wheelSequence || 0)];\n" +
        "})()";

    /// <summary>One serialized measure/apply pass. Scans run only while active and during interaction bursts.</summary>
    async void Pump()
    {
        // Awaits yield to the dispatcher, so busy stops a tick or ValueChanged from starting a
        // second pass mid-flight.
        if (busy || !timer.IsEnabled) return;
        busy = true;
        int marker = epoch;
        try
        {
            CoreWebView2 core = web.CoreWebView2;
            // The script yields null without a scrolling element, which fails the array check
            // below and hides the bars.
            using var document = JsonDocument.Parse(await core.ExecuteScriptAsync(Measure));
            if (marker != epoch || document.RootElement.ValueKind != JsonValueKind.Array)
            {
                HideBars();
                return;
            }
            if (!styled
                || document.RootElement[8].GetInt64() != wheelSequence)
            {
                // Disables overflow on every element and resets root scroll to 0, which is why
                // Measure turns this style off while reading overflow. It then bumps the sequence
                // and defines a check that passes only for this latest style. A single non-passive
                // capture listener per window then cancels wheel events whose target is not inside
                // an input, button, slider, tabindex or editable element.
                await core.ExecuteScriptAsync("(() => { const id = " + JsonSerializer.Serialize(styleId)
                    + "; let style = document.getElementById(id); if (!style) {"
                    + " style = document.createElement('style'); style.id = id; document.documentElement.append(style); }"
                    + " style.textContent = '*, *::before, *::after { overflow: hidden !important; overflow-x: hidden !important; overflow-y: hidden !important; }';"
                    + " if (document.scrollingElement) document.scrollingElement.scrollTop = document.scrollingElement.scrollLeft = 0;"
                    + " const now = Number(style.dataset.wheelSequence || 0) + 1;"
                    + " style.dataset.wheelSequence = String(now);"
                    + " window.__webminiScroll = () => style.isConnected && style.dataset.wheelSequence === String(now);"
                    + " if (!window.__webminiScrollWheel) { window.__webminiScrollWheel = true;"
                    + " window.addEventListener('wheel', event => { const active = window.__webminiScroll && window.__webminiScroll(),"
                    + " box = active && event.target && event.target.closest ? event.target.closest('input:not([type=hidden]),textarea,select,button,"
                    + "[role=button],[role=slider],[tabindex],[contenteditable=\"\"],[contenteditable=\"true\"],[contenteditable=\"plaintext-only\"]') : null;"
                    + " if (active && !box) { event.preventDefault(); event.stopPropagation(); if (event.stopImmediatePropagation) event.stopImmediatePropagation(); }"
                    + " }, { passive: false, capture: true }); } })()");
                // A switch during the injection leaves styled clear, so the new document is styled.
                if (marker != epoch)
                {
                    HideBars();
                    return;
                }
                styled = true;
                // The injection wrote the measured sequence plus one, so the next pass matches.
                wheelSequence = document.RootElement[8].GetInt64() + 1;
            }
            JsonElement m = document.RootElement;
            // Indices follow Measure: 0–1 inner size, 2–3 scroll size, 4–5 scroll position, 6–7
            // the page's own overflow flags.
            double Field(int i) => m[i].GetDouble();
            Axis ReadX(double visible) => Axis.Read(Field(2), Field(0), web.ActualWidth, visible, Field(4), crop.Pan.X, m[6].GetBoolean());
            Axis ReadY(double visible) => Axis.Read(Field(3), Field(1), web.ActualHeight, visible, Field(5), crop.Pan.Y, m[7].GetBoolean());
            // The 0.5 threshold keeps sub-pixel rounding from showing bars on pages that do not
            // really scroll.
            static bool Scrollable(Axis a) => a.RootMax + a.CropMax > .5;
            x = ReadX(frame.ActualWidth);
            y = ReadY(frame.ActualHeight);
            var (rootX, offsetX) = x.Resolve(targetX);
            var (rootY, offsetY) = y.Resolve(targetY);
            // Only the root part goes to PageScroll; the pan part goes to crop.Offset below.
            PageScrollOffset next = crop.PageScroll with { X = rootX, Y = rootY };
            if (crop.PageScroll != next)
            {
                PageScrollOffset previous = crop.PageScroll;
                crop.PageScroll = next;
                // On failure PageScroll is rolled back and the error rethrown to the outer
                // handlers, which hide the bars.
                try { crop.Apply(frame.ActualWidth, frame.ActualHeight, flush: false); }
                catch (Exception error) when (ExceptionFilter.IsRecoverable(error))
                {
                    crop.PageScroll = previous;
                    throw;
                }
            }
            crop.Offset = new Point(offsetX, offsetY);
            // Show assigns Value, which raises ValueChanged; updating keeps that from being read
            // as a user target.
            updating = true;
            try
            {
                x.Show(horizontal);
                y.Show(vertical);
                hasRange = Scrollable(x) || Scrollable(y);
                if (!hasRange) SetPairVisible(false);
                else if (!autoHide) SetPairVisible(true);
                // The gutter is reserved only when the bars stay visible, so auto-hidden bars
                // overlay the page instead.
                frame.Margin = !autoHide && hasRange ? new Thickness(0, 0, Gutter, Gutter) : NoGutter;
            }
            finally { updating = false; }
        }
        catch (WebView2RuntimeNotFoundException) { HideBars(); }
        catch (ObjectDisposedException) { HideBars(); }
        catch (InvalidOperationException error) when (error.Message.Contains("closed", StringComparison.OrdinalIgnoreCase)) { HideBars(); }
        catch (Exception error) when (ExceptionFilter.IsRecoverable(error))
        {
            HideBars();
        }
        finally
        {
            busy = false;
            // The interval drops to idle only if no switch happened during the pass and the Wake
            // burst has expired.
            if (timer.IsEnabled && documentActive && marker == epoch && Environment.TickCount64 >= interactiveUntil) timer.Interval = IdleInterval;
        }
    }
}

/// <summary>
/// Pump uses this as an exception filter, so errors listed here, or wrapping one, pass through its
/// catch clauses.
/// </summary>
internal static class ExceptionFilter
{
    /// <summary>
    /// False when the exception, or any exception it wraps, is one a process must not swallow;
    /// an AggregateException is checked through all of its inner exceptions.
    /// </summary>
    internal static bool IsRecoverable(Exception error) => error switch
    {
        OutOfMemoryException or StackOverflowException or AccessViolationException
            or ThreadAbortException or System.Runtime.InteropServices.SEHException => false,
        AggregateException aggregate => aggregate.InnerExceptions.All(IsRecoverable),
        _ => error.InnerException is not { } inner || IsRecoverable(inner),
    };
}
