using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Wpf;

namespace Selnorex.WebMini;

/// <summary>The program's window: a toolbar over the web view, with the start page laid over it.</summary>
internal sealed class MiniWindow : Window
{
    readonly LocalStore store = new(System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selnorex", "WebMini"));
    readonly WebView2CompositionControl web = new();
    readonly Canvas frame = new() { ClipToBounds = true };
    readonly Grid viewport = new();
    readonly StackPanel toolbar = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 2, 4, 2) };
    readonly StartPage start;
    readonly PageCrop crop;

    public MiniWindow()
    {
        Title = "网页小窗";
        Icon = LoadProductIcon(32);
        Width = 520;
        Height = 720;
        web.CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = System.IO.Path.Combine(store.DataFolder, "WebView2")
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
        viewport.Children.Add(start);
        web.NavigationCompleted += (_, e) =>
        {
            start.ContinueBrowsing.Visibility = Visibility.Visible;
            // Only https addresses that the store accepts are kept; NavigationCompleted is raised
            // for top-level pages only.
            if (e.IsSuccess) store.RecordVisit(web.CoreWebView2.Source);
        };

        toolbar.Children.Add(Button("首页", "回到起始页", (_, _) => start.Visibility = Visibility.Visible));
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(viewport, 1);
        root.Children.Add(toolbar);
        root.Children.Add(viewport);
        Content = root;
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

    void Open(string address)
    {
        start.Visibility = Visibility.Collapsed;
        // Source ignores a value equal to the current one, so a loaded core navigates directly.
        if (web.CoreWebView2 is { } core) core.Navigate(address);
        else web.Source = new Uri(address);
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
