using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;

namespace Selnorex.WebMini;

/// <summary>The program's window: a toolbar over the web view, with the start page laid over it.</summary>
internal sealed class MiniWindow : Window
{
    const double MaximumZoom = 3;
    const double EdgeBarWidth = 16; // PageEdgeScroll's bars
    const double TopEdge = 6;
    readonly LocalStore store = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selnorex", "WebMini"));
    readonly WebView2CompositionControl web = new();
    readonly Canvas frame = new() { ClipToBounds = true };
    readonly Grid viewport = new();
    readonly Grid root = new();
    readonly StackPanel toolbar = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 2, 4, 2) };
    readonly StartPage start;
    readonly PageCrop crop;
    readonly PageEdgeScroll edge;
    readonly WeReadFit fit;
    readonly ToolbarIdle idle = new();
    readonly DispatcherTimer idleTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    readonly Popup settings = new() { StaysOpen = false, Placement = PlacementMode.Bottom };
    readonly Button favorite;
    readonly UpdatePanel updates = new();
    readonly WebMiniAuth auth = new();
    readonly Image qr = new() { Width = 160, Height = 160, Visibility = Visibility.Collapsed };
    readonly TextBlock signInStatus = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 2, 4, 2) };
    readonly TextBlock zoom = new() { VerticalAlignment = VerticalAlignment.Center, MinWidth = 40, TextAlignment = TextAlignment.Center };
    CancellationTokenSource? signIn;
    EntitlementHistory? history;
    bool hasPage;

    public MiniWindow()
    {
        Title = "网页小窗";
        Icon = LoadProductIcon(32);
        Width = 520;
        Height = 720;
        web.CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = Path.Combine(store.DataFolder, "WebView2")
        };
        start = new StartPage(store, Open,
            () => ShowList(store.Favorites, "还没有收藏"), () => ShowList(store.Recent, "还没有打开过网页"));
        // Continuing only uncovers the web view, so the page is not loaded again.
        start.ContinueBrowsing.Click += (_, _) => start.Visibility = Visibility.Collapsed;
        crop = new PageCrop(web);
        frame.Children.Add(web);
        // The frame gives the web view its size, so a resize takes effect before anything measures.
        frame.SizeChanged += (_, _) => crop.Apply(frame.ActualWidth, frame.ActualHeight, flush: true);
        viewport.Children.Add(frame);
        // The edge bars join the viewport before the start page, so the start page covers them.
        edge = new PageEdgeScroll(viewport, frame, web, crop);
        viewport.Children.Add(start);
        fit = new WeReadFit(frame, web, crop, RefreshZoom) { Enabled = true };
        web.SourceChanged += (_, _) => fit.UpdateSource(web.Source);
        web.ZoomFactorChanged += (_, _) =>
        {
            RefreshZoom();
            edge.Wake();
        };
        // Navigation events are raised for the top-level page only.
        web.NavigationStarting += (_, _) =>
        {
            hasPage = false;
            edge.NewDocument();
        };
        web.NavigationCompleted += (_, e) =>
        {
            hasPage = true;
            start.ContinueBrowsing.Visibility = Visibility.Visible;
            // Only https addresses that the store accepts are kept.
            if (e.IsSuccess) store.RecordVisit(web.CoreWebView2.Source);
            UpdateScroll();
        };
        start.IsVisibleChanged += (_, _) => UpdateScroll();
        StateChanged += (_, _) => UpdateScroll();

        toolbar.Children.Add(Button("首页", "回到起始页", (_, _) => start.Visibility = Visibility.Visible));
        toolbar.Children.Add(Button("缩小", "缩小网页", (_, _) => StepZoom(-0.1)));
        toolbar.Children.Add(zoom);
        toolbar.Children.Add(Button("放大", "放大网页", (_, _) => StepZoom(0.1)));
        RefreshZoom();
        // The popup closes itself when a click lands outside it, so the button only opens it.
        var settingsButton = Button("设置", "收藏、显示选项与检查更新", (_, _) => settings.IsOpen = true);
        toolbar.Children.Add(settingsButton);
        favorite = Button("收藏本页", "收藏或取消收藏当前网页", (_, _) =>
        {
            store.ToggleFavorite(web.Source.AbsoluteUri);
            start.RefreshSites();
            RefreshFavorite();
        });
        var options = new StackPanel { Margin = new Thickness(8), MinWidth = 220 };
        options.Children.Add(favorite);
        // The switches hold for the session; their defaults are the parts' own starting states.
        options.Children.Add(Check("适配微信读书", true, on =>
        {
            fit.Enabled = on;
            fit.Refresh();
        }));
        options.Children.Add(Check("裁剪网页", false, on =>
        {
            crop.SetCropped(on);
            crop.Apply(frame.ActualWidth, frame.ActualHeight, flush: true);
            fit.Refresh();
            edge.Wake();
        }));
        options.Children.Add(Check("自动隐藏滚动条", false, edge.SetAutoHide));
        options.Children.Add(updates);
        options.Children.Add(Button("微信扫码登录", "用微信扫码登录并查看开通状态", async (_, _) => await SignInAsync()));
        options.Children.Add(qr);
        options.Children.Add(signInStatus);
        settings.Child = new Border
        {
            Background = SystemColors.WindowBrush,
            BorderBrush = SystemColors.ActiveBorderBrush,
            BorderThickness = new Thickness(1),
            Child = options
        };
        settings.PlacementTarget = settingsButton;
        settings.Opened += (_, _) => RefreshFavorite();
        updates.AvailabilityChanged += available => settingsButton.Content = available ? "设置 •" : "设置";
        ContentRendered += async (_, _) => await updates.StartAsync(TimeSpan.FromSeconds(5));
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(viewport, 1);
        root.Children.Add(toolbar);
        root.Children.Add(viewport);
        Content = root;
        idleTimer.Tick += (_, _) => OnIdleTick();
        idleTimer.Start();
        Closed += (_, _) =>
        {
            idleTimer.Stop();
            fit.Dispose();
            updates.Dispose();
            signIn?.Cancel();
            auth.Dispose();
        };
    }

    internal static Button Button(string text, string toolTip, RoutedEventHandler click)
    {
        var button = new Button
        {
            Content = text,
            ToolTip = toolTip,
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(2)
        };
        AutomationProperties.SetName(button, text);
        button.Click += click;
        return button;
    }

    /// <summary>The frame of the product icon whose size is nearest to the one asked for.</summary>
    internal static ImageSource LoadProductIcon(int size)
    {
        var decoder = BitmapDecoder.Create(new Uri("pack://application:,,,/WebMini.ico"),
            BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        return decoder.Frames.OrderBy(icon => Math.Abs(icon.PixelWidth - size)).First();
    }

    /// <summary>WeChat QR sign-in, then the entitlement's status; a new sign-in ends the one running.</summary>
    async Task SignInAsync()
    {
        signIn?.Cancel();
        using var cancel = new CancellationTokenSource();
        signIn = cancel;
        string result;
        try
        {
            (string scene, byte[] png, int expiresIn) = await auth.CreateQr(cancel.Token);
            long deadline = Environment.TickCount64 + expiresIn * 1000L;
            qr.Source = BitmapFrame.Create(new MemoryStream(png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            qr.Visibility = Visibility.Visible;
            signInStatus.Text = "请用微信扫码登录";
            string? ticket = null;
            while (ticket is null)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), cancel.Token);
                if (Environment.TickCount64 >= deadline) break;
                (string state, ticket) = await auth.PollQr(scene, cancel.Token);
                if (state == "expired") break;
            }
            if (ticket is null)
            {
                result = "二维码已过期，请重新登录";
            }
            else
            {
                string token = await auth.ExchangeQr(ticket, cancel.Token);
                (history, WindowEntitlement entitlement) = await auth.Entitlement(token, history, cancel.Token);
                // Allows holds for a record that is not lifetime only when ExpiresAt is set.
                result = !entitlement.Allows(DateTimeOffset.UtcNow) ? "未开通或已过期"
                    : entitlement.Lifetime ? "已开通（永久）"
                    : $"已开通，{entitlement.ExpiresAt!.Value.ToLocalTime():yyyy-MM-dd} 到期";
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            return; // a newer sign-in, or the closed window, ended this one
        }
        // A timeout is a cancellation that nobody asked for; an image that is no picture fails as
        // a broken answer does.
        catch (Exception error) when (error is WebMiniHttpException || error is AuthProtocolException ||
                                   error is HttpRequestException || error is JsonException ||
                                   error is OperationCanceledException || error is NotSupportedException ||
                                   error is FileFormatException)
        {
            result = "登录失败，请稍后再试";
        }
        finally
        {
            if (signIn == cancel) signIn = null;
        }
        qr.Visibility = Visibility.Collapsed;
        signInStatus.Text = result;
    }

    static CheckBox Check(string text, bool on, Action<bool> changed)
    {
        var box = new CheckBox { Content = text, IsChecked = on, Margin = new Thickness(4, 6, 4, 2) };
        box.Click += (_, _) => changed(box.IsChecked == true);
        return box;
    }

    /// <summary>Only a loaded page whose address the store takes can be favorited.</summary>
    void RefreshFavorite()
    {
        string? address = hasPage ? LocalStore.ParseAddress(web.Source.AbsoluteUri)?.AbsoluteUri : null;
        favorite.IsEnabled = address is not null;
        favorite.Content = address is not null && store.Favorites.Contains(address) ? "取消收藏" : "收藏本页";
        AutomationProperties.SetName(favorite, (string)favorite.Content);
    }

    void Open(string address)
    {
        start.Visibility = Visibility.Collapsed;
        // Source ignores a value equal to the current one, so a loaded core navigates directly.
        if (web.CoreWebView2 is { } core) core.Navigate(address);
        else web.Source = new Uri(address);
    }

    /// <summary>The bars follow a loaded page, paused while the start page covers it or the window is minimized.</summary>
    void UpdateScroll() => edge.SetActive(hasPage,
        start.Visibility == Visibility.Visible || WindowState == WindowState.Minimized);

    void StepZoom(double step)
    {
        // A zoom by hand keeps its value over the weread.qq.com fit.
        fit.KeepManualZoom();
        web.ZoomFactor = Math.Clamp(Math.Round(web.ZoomFactor + step, 2), WeReadLayout.MinimumZoom, MaximumZoom);
        // Before the core exists no ZoomFactorChanged is raised.
        RefreshZoom();
    }

    void RefreshZoom() => zoom.Text = Math.Round(web.ZoomFactor * 100) + "%";

    void OnIdleTick()
    {
        Point pointer = Mouse.GetPosition(viewport);
        double width = viewport.ActualWidth, height = viewport.ActualHeight;
        bool inViewport = pointer.X >= 0 && pointer.Y >= 0 && pointer.X <= width && pointer.Y <= height;
        edge.UpdateIdle(inViewport && (pointer.X >= width - EdgeBarWidth || pointer.Y >= height - EdgeBarWidth));
        Point top = Mouse.GetPosition(root);
        bool atTop = top.Y >= 0 && top.Y < TopEdge && top.X >= 0 && top.X <= root.ActualWidth;
        bool mayHide = !toolbar.IsMouseOver && !atTop && !settings.IsOpen && !start.IsMenuOpen;
        toolbar.Visibility = idle.Update(Environment.TickCount64, mayHide) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>A list of pages at the pointer; each item opens its page.</summary>
    void ShowList(IReadOnlyList<string> pages, string empty)
    {
        var menu = new ContextMenu { Placement = PlacementMode.MousePoint };
        foreach (string page in pages)
        {
            // A TextBlock header keeps underscores in addresses from becoming access keys.
            var item = new MenuItem
            {
                Header = new TextBlock { Text = page, MaxWidth = 420, TextTrimming = TextTrimming.CharacterEllipsis },
                ToolTip = page
            };
            AutomationProperties.SetName(item, page);
            item.Click += (_, _) => Open(page);
            menu.Items.Add(item);
        }
        if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = empty, IsEnabled = false });
        menu.IsOpen = true;
    }
}
