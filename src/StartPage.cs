/*
 * Builds a WPF home page from code: a scrolling column with a header row, a grid of shortcut
 * tiles, an inline editor panel and a short favorites list, plus a footer pinned below the scroll
 * area. Shortcut entries come from a ShortcutStore created over the LocalStore data folder,
 * favorites come from LocalStore.Favorites, and every navigation goes through the open callback
 * with the chosen URL. The editing flag changes what each tile does, so tiles are rebuilt from the
 * store whenever it flips or an edit succeeds. The editor form is rebuilt on every open and
 * discarded on close. Size changes rescale margins, heading size and the tile column count.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Selnorex.WebMini;

/// <summary>A native home page with site shortcuts and favorites.</summary>
internal sealed class StartPage : Grid
{
    /// <summary>
    /// Static frozen brushes shared by every instance; each is made by Ink from a packed RGB value.
    /// </summary>
    private static readonly Brush Paper = Ink(0xffffff);
    private static readonly Brush TextInk = Ink(0x192536);
    private static readonly Brush Muted = Ink(0x526379);
    private static readonly Brush Hairline = Ink(0xD5DEEA);
    private static readonly Brush Accent = Ink(0x195BA4);
    private static readonly Brush Wash = Ink(0xEDF4FD);
    private static readonly Brush Soft = Ink(0xF2F6FA);
    private static readonly Brush Rose = Ink(0x9B3355);
    private static readonly Brush RoseWash = Ink(0xF8E4EB);
    private static readonly Brush Pine = Ink(0x21674C);
    private static readonly Brush PineWash = Ink(0xE1F0E8);
    /// <summary>
    /// Static initializers run in textual order, so this must stay below the brushes that
    /// ButtonStyle reads, or its triggers would receive null brushes.
    /// </summary>
    private static readonly Style ActionStyle = ButtonStyle();

    private readonly LocalStore store;
    private readonly ShortcutStore shortcuts;
    private readonly Action<string> open;
    private readonly StackPanel body = new();
    /// <summary>
    /// Starts at four columns; ApplySurfaceMetrics switches between two and four as the width
    /// changes.
    /// </summary>
    private readonly UniformGrid tiles = new() { Columns = 4 };
    private readonly StackPanel favorites = new();
    private readonly Grid footer;
    private readonly DockPanel shortcutsTitle, favoritesTitle;
    private readonly TextBlock heading;
    /// <summary>
    /// The inline add/edit panel; IsMenuOpen is derived from its visibility rather than from a
    /// separate flag.
    /// </summary>
    private readonly Border editor = new() { Visibility = Visibility.Collapsed };
    private readonly Button edit;
    /// <summary>
    /// The add tile is created once and re-appended after each tile rebuild, because
    /// tiles.Children.Clear detaches it and leaves it free to be added again.
    /// </summary>
    private readonly Button add;
    /// <summary>
    /// While true, a tile click opens the editor for that entry instead of navigating.
    /// </summary>
    private bool editing;

    /// <summary>
    /// Created without a click action, so any Click handler has to be attached through this public
    /// property; the constructor starts it collapsed.
    /// </summary>
    public Button ContinueBrowsing { get; } = ActionButton("继续浏览", "ContinueBrowsing");
    internal bool IsMenuOpen => editor.Visibility == Visibility.Visible;

    /// <summary>
    /// Order matters here: heading, shortcutsTitle, favoritesTitle and footer must be assigned
    /// before ApplySurfaceMetrics runs, and add must exist before RefreshSites appends it to the
    /// tiles.
    /// </summary>
    public StartPage(LocalStore store, Action<string> open, Action viewFavorites, Action viewRecent)
    {
        this.store = store;
        this.open = open;
        shortcuts = new ShortcutStore(store.DataFolder);
        Background = Paper;
        UseLayoutRounding = true;
        // Row 0 takes the remaining height for the scroll area; the auto-sized row 1 holds the
        // footer so it stays visible while the body scrolls.
        RowDefinitions.Add(new RowDefinition());
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        body.MaxWidth = 820;
        // Horizontal scrolling is disabled so the body is held to the viewport width and long
        // labels trim instead of widening the page.
        Children.Add(new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        });

        var signature = new StackPanel { Orientation = Orientation.Horizontal };
        signature.Children.Add(new Image { Source = MiniWindow.LoadProductIcon(48), Width = 20, Height = 20, Margin = new Thickness(1, 0, 8, 0) });
        signature.Children.Add(Label("青石 / 网页小窗", 12, Muted));
        ContinueBrowsing.Visibility = Visibility.Collapsed;
        ContinueBrowsing.ToolTip = "返回当前网页，不刷新";
        // The signature sits on the left and the continue button is docked on the right.
        body.Children.Add(Split(signature, ContinueBrowsing));
        heading = Label("常用网站", 27, TextInk, true);
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        edit = ActionButton("编辑常用", "EditShortcuts", () => SetEditing(!editing));
        shortcutsTitle = Split(heading, edit);
        body.Children.Add(shortcutsTitle);
        editor.Background = Soft;
        editor.BorderBrush = Hairline;
        editor.BorderThickness = new Thickness(1);
        editor.CornerRadius = new CornerRadius(8);
        editor.Padding = new Thickness(12);
        editor.Margin = new Thickness(0, 0, 0, 10);
        body.Children.Add(editor);
        // The editor sits between the header and the tiles, so it opens directly above the grid.
        body.Children.Add(tiles);
        // A null index tells OpenEditor to create a new entry; the tile receives no host, so Tile
        // picks the add glyph.
        add = Tile("添加网站", "自定义入口", "HomeAddShortcut", () => OpenEditor(null), isAdd: true);
        var favoriteHeading = Label("我的收藏", 18, TextInk, true);
        AutomationProperties.SetHeadingLevel(favoriteHeading, AutomationHeadingLevel.Level2);
        favoritesTitle = Split(favoriteHeading, ActionButton("全部收藏  ›", "HomeFavorites", viewFavorites));
        body.Children.Add(favoritesTitle);
        body.Children.Add(favorites);

        var recentContent = new StackPanel { Orientation = Orientation.Horizontal };
        var clockIcon = Icon("M12,2 A10,10 0 1 0 12,22 A10,10 0 1 0 12,2 M12,6 V12 L16,15", Muted, 13);
        clockIcon.Margin = new Thickness(0, 0, 7, 0);
        recentContent.Children.Add(clockIcon);
        recentContent.Children.Add(Label("最近打开", 12, Muted));
        var recent = ActionButton("最近打开", "HomeRecent", viewRecent);
        recent.Content = recentContent;
        recent.HorizontalAlignment = HorizontalAlignment.Left;
        // Given the same MaxWidth as the body so the footer lines up with the content column above
        // it.
        footer = new Grid { MaxWidth = body.MaxWidth };
        footer.Children.Add(recent);
        Grid.SetRow(footer, 1);
        Children.Add(footer);
        // Layout depends on the actual size, so it is recomputed on every resize.
        SizeChanged += (_, _) => ApplySurfaceMetrics();
        IsVisibleChanged += (_, _) =>
        {
            // Leaving view while editing drops edit mode and closes the editor, so the page comes
            // back showing normal tiles.
            if (!IsVisible && (editing || IsMenuOpen)) SetEditing(false);
        };
        PreviewKeyDown += (_, e) =>
        {
            // Handled in the preview phase, so Escape is caught even while a text box in the form
            // has focus; focus moves back to the edit button because the focused control is
            // removed with the form.
            if (e.Key != Key.Escape || !IsMenuOpen) return;
            CloseEditor();
            edit.Focus();
            e.Handled = true;
        };
        ApplySurfaceMetrics();
        RefreshSites();
    }

    /// <summary>
    /// Rebuilds both the shortcut tiles and the favorites list from the stores; it is public so
    /// callers can refresh after the data changes.
    /// </summary>
    public void RefreshSites()
    {
        RefreshShortcuts();

        favorites.Children.Clear();
        // A single-pixel non-focusable divider separates favorite rows without
        // changing the row geometry or adding another framed surface.
        favorites.Children.Add(Line());
        // Only the first two favorites are considered, and entries that do not parse as absolute
        // URIs are skipped, so fewer than two rows can appear.
        foreach (var url in store.Favorites.Take(2))
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) continue;
            var title = ShortcutStore.DisplayHost(uri);
            // Three columns: the icon at its own width, the title taking the remaining space
            // (where it trims), and the chevron at its own width.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var icon = SiteIcon("M12,2 A10,10 0 1 0 12,22 A10,10 0 1 0 12,2 M2,12 H22 M12,2 C6,7 6,17 12,22 C18,17 18,7 12,2", Muted, Soft, 26);
            icon.Margin = new Thickness(0, 0, 12, 0);
            row.Children.Add(icon);
            var text = Label(title, 13, TextInk);
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            var chevron = Label("›", 16, Muted);
            chevron.Margin = new Thickness(8, 0, 3, 0);
            Grid.SetColumn(chevron, 2);
            row.Children.Add(chevron);
            // A foreach variable is fresh on each iteration, so each button's closure opens its
            // own URL.
            var action = ActionButton(title, null, () => open(url));
            action.Content = row;
            action.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            action.Padding = new Thickness(1, 5, 1, 5);
            action.ToolTip = url;
            favorites.Children.Add(action);
            // Together with the leading divider, n rows produce n + 1 lines.
            favorites.Children.Add(Line());
        }
        // The hint depends only on the count being zero, not on whether any row was actually
        // drawn.
        if (store.Favorites.Count == 0)
        {
            var empty = Label("还没有收藏。打开网页后，可在「设置」中收藏。", 12, Muted);
            empty.TextWrapping = TextWrapping.Wrap;
            empty.Margin = new Thickness(1, 12, 0, 8);
            favorites.Children.Add(empty);
        }
    }

    /// <summary>
    /// Tile text, tooltip and click behavior are fixed when a tile is created, so every change of
    /// mode or data needs a full rebuild.
    /// </summary>
    private void RefreshShortcuts()
    {
        tiles.Children.Clear();
        for (var at = 0; at < shortcuts.Items.Count; at++)
        {
            // The for-loop variable is shared across iterations; this copy gives each closure its
            // own index instead of the final count.
            var index = at;
            var site = shortcuts.Items[at];
            // new Uri throws on a malformed or relative address, so every stored Address is
            // expected to be absolute.
            var host = ShortcutStore.DisplayHost(new Uri(site.Address));
            // The display host also goes to Tile as its last argument, where it selects the glyph
            // and colors.
            var tile = Tile(site.Name, editing ? "编辑网站" : host, $"HomeShortcut{index}",
                () =>
                {
                    if (editing)
                        OpenEditor(index);
                    else
                        open(site.Address);
                }, host);
            AutomationProperties.SetName(tile, editing ? "编辑" + site.Name : site.Name);
            tile.ToolTip = editing ? "修改名称、网址，或移除这项快捷入口" : site.Address;
            if (editing) tile.BorderBrush = Accent;
            tiles.Children.Add(tile);
        }
        // The add tile is always placed last, after every stored entry.
        tiles.Children.Add(add);
    }

    /// <summary>
    /// Turning editing off also closes any open form; the tiles are then rebuilt so their behavior
    /// matches the new mode.
    /// </summary>
    private void SetEditing(bool value)
    {
        editing = value;
        if (!value)
            CloseEditor();
        edit.Content = value ? "完成编辑" : "编辑常用";
        // ActionButton sets the automation name only once from its first label, so it is re-synced
        // here to match the new text.
        AutomationProperties.SetName(edit, (string)edit.Content);
        RefreshShortcuts();
    }

    /// <summary>
    /// A null index means adding; otherwise the entry at that index is edited. A new form replaces
    /// any open one, so unsaved input in the previous form is lost.
    /// </summary>
    private void OpenEditor(int? index)
    {
        var site = index is { } at ? shortcuts.Items[at] : null;
        var form = new StackPanel();
        // Appends the caption and then the box to the form, so fields appear in the order they are
        // created.
        TextBox Field(string caption, string id, string? value, int limit)
        {
            var label = Label(caption, 12, Muted);
            label.Margin = new Thickness(0, 7, 0, 3);
            form.Children.Add(label);
            var box = new TextBox
            {
                Text = value ?? "",
                Foreground = TextInk,
                Background = Paper,
                BorderBrush = Hairline,
                Padding = new Thickness(7, 4, 7, 4),
                MaxLength = limit,
                MinHeight = 27,
                FontSize = 13
            };
            AutomationProperties.SetName(box, caption);
            AutomationProperties.SetAutomationId(box, id);
            form.Children.Add(box);
            return box;
        }
        var title = Label(site is null ? "添加网站" : "编辑网站", 14, TextInk, true);
        form.Children.Add(title);
        var name = Field("名称（选填）", "ShortcutName", site?.Name, ShortcutStore.MaxNameLength);
        // The address limit is a fixed 4096, while the name limit comes from ShortcutStore.
        var address = Field("网址（HTTPS）", "ShortcutAddress", site?.Address, 4096);
        var status = Label("", 12, Rose);
        // A polite live region lets screen readers announce the error text when it changes.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        status.TextWrapping = TextWrapping.Wrap;
        status.Visibility = Visibility.Collapsed;
        status.Margin = new Thickness(0, 5, 0, 0);
        form.Children.Add(status);
        var buttons = new WrapPanel { Margin = new Thickness(0, 7, 0, 0) };
        Button AddButton(string text, string id, Action handler)
        {
            var button = ActionButton(text, id, handler);
            buttons.Children.Add(button);
            return button;
        }
        // Treats a null result from the store as success and any string as the message to show; on
        // error the form stays open with the user's input intact.
        void Finish(string? error)
        {
            if (error is not null)
            {
                status.Text = error;
                status.Visibility = Visibility.Visible;
                status.BringIntoView();
                // The peer can be null when none has been created yet, and in that case the
                // announcement is skipped.
                UIElementAutomationPeer.FromElement(status)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            }
            else
            {
                // On success the form is removed, the tiles are rebuilt to show the change, and
                // focus returns to the edit button because the focused field no longer exists.
                CloseEditor();
                RefreshShortcuts();
                edit.Focus();
            }
        }
        // Save and the Enter key both make this same store call, so both share one validation
        // path.
        var save = AddButton("保存", "ShortcutSave", () => Finish(shortcuts.AddOrUpdate(index, name.Text, address.Text)));
        save.Background = Wash;
        save.BorderBrush = Hairline;
        AddButton("取消", "ShortcutCancel", () => { CloseEditor(); edit.Focus(); });
        // Remove is offered only for an existing entry, because an index is required.
        if (index is not null)
        {
            var remove = AddButton("移除入口", "ShortcutRemove", () => Finish(shortcuts.Remove(index.Value)));
            remove.Foreground = Rose;
        }
        form.Children.Add(buttons);
        form.PreviewKeyDown += (_, e) =>
        {
            // Restricted to text boxes so that Enter on a focused button still activates that
            // button normally.
            if (e.Key == Key.Enter && Keyboard.FocusedElement is TextBox)
            {
                Finish(shortcuts.AddOrUpdate(index, name.Text, address.Text));
                e.Handled = true;
            }
        };
        editor.Child = form;
        editor.Visibility = Visibility.Visible;
        title.BringIntoView();
        (site is null ? address : name).Focus();
    }

    /// <summary>
    /// Dropping the child lets the next open start from a fresh form and releases the old form's
    /// handlers.
    /// </summary>
    private void CloseEditor()
    {
        editor.Visibility = Visibility.Collapsed;
        editor.Child = null;
    }

    private static Button Tile(string label, string sub, string id, Action action, string? host = null, bool isAdd = false)
    {
        // The host is matched as an exact string; only a null or unlisted host can reach the isAdd
        // case, and otherwise the generic glyph is used.
        var (glyph, color, tint) = host switch
        {
            "baidu.com" => ("M10,3 A7,7 0 1 0 10,17 A7,7 0 1 0 10,3 M15,15 L21,21", Accent, Wash),
            "bilibili.com" => ("M3,8 H21 V21 H3 Z M7,3 L11,8 M17,3 L13,8 M8,13 L10,15 M16,13 L14,15", Rose, RoseWash),
            "weread.qq.com" => ("M12,6 C9,3 5,3 2,4 V19 C6,18 9,18 12,21 C15,18 18,18 22,19 V4 C19,3 15,3 12,6 V21", Pine, PineWash),
            _ when isAdd => ("M4,12 H20 M12,4 V20", Muted, Soft),
            _ => ("M12,2 A10,10 0 1 0 12,22 A10,10 0 1 0 12,2 M2,12 H22 M12,2 C6,7 6,17 12,22 C18,17 18,7 12,2", Accent, Wash)
        };
        var content = new StackPanel();
        var chip = SiteIcon(glyph, color, tint, 29);
        chip.Margin = new Thickness(0, 0, 0, 8);
        content.Children.Add(chip);
        content.Children.Add(Label(label, 14, TextInk, true));
        content.Children.Add(Label(sub, 11, Muted));
        // The label is passed in so the tile gets its automation name; the visible content is then
        // replaced with the icon stack.
        var button = ActionButton(label, id, action);
        button.Content = content;
        button.Background = isAdd ? Soft : Paper;
        button.BorderBrush = Hairline;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.VerticalContentAlignment = VerticalAlignment.Center;
        // The right and bottom margins give the gaps between the uniform grid cells.
        button.Margin = new Thickness(0, 0, 9, 7);
        button.Padding = new Thickness(11, 8, 8, 8);
        button.MinHeight = 90;
        return button;
    }

    /// <summary>
    /// When id is null no automation id is set, and when action is null no Click handler is
    /// attached.
    /// </summary>
    private static Button ActionButton(string label, string? id, Action? action = null)
    {
        var button = new Button
        {
            Content = label,
            Style = ActionStyle,
            FontSize = 12,
            Foreground = Accent,
            Padding = new Thickness(7, 2, 7, 2),
            MinHeight = 27
        };
        AutomationProperties.SetName(button, label);
        if (id is not null) AutomationProperties.SetAutomationId(button, id);
        if (action is not null) button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// The trailing element is added first and docked right; the leading element is added last, so
    /// DockPanel's default last-child fill gives it the rest of the row. Swapping the two adds
    /// would break this.
    /// </summary>
    private static DockPanel Split(UIElement leading, UIElement trailing)
    {
        var panel = new DockPanel();
        DockPanel.SetDock(trailing, Dock.Right);
        panel.Children.Add(trailing);
        panel.Children.Add(leading);
        return panel;
    }

    /// <summary>
    /// It is not hit-testable, so clicks pass through to whatever lies beneath it.
    /// </summary>
    private static Border Line() => new()
    {
        Height = 1,
        Background = Hairline,
        IsHitTestVisible = false
    };

    /// <summary>
    /// Single-line text trims with an ellipsis unless a caller turns on wrapping, as the empty hint
    /// and status text do.
    /// </summary>
    private static TextBlock Label(string text, double size, Brush color, bool bold = false)
        => new() { Text = text, FontSize = size, Foreground = color, TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center };

    private static Border SiteIcon(string glyph, Brush color, Brush tint, double size)
    {
        var wrap = new Border
        {
            Width = size,
            Height = size,
            Background = tint,
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The glyph takes 47% of the chip; for example, a 29 chip gives a 13.63 icon and a 26 chip
        // gives 12.22.
        wrap.Child = Icon(glyph, color, size * 0.47);
        return wrap;
    }

    private static Style ButtonStyle()
    {
        // The Border is named "Frame" so the trigger setters below can target it by name.
        var frame = new FrameworkElementFactory(typeof(Border), "Frame");
        frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        // Template bindings forward the button's own background, border, thickness and padding
        // into the frame, so per-button settings such as those made in Tile still apply.
        frame.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        frame.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        frame.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        frame.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.ContentSourceProperty, "Content");
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        frame.AppendChild(content);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = frame };
        void State(DependencyProperty property, Brush background, Brush border)
        {
            var trigger = new Trigger { Property = property, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, background, "Frame"));
            trigger.Setters.Add(new Setter(Border.BorderBrushProperty, border, "Frame"));
            template.Triggers.Add(trigger);
        }
        // When more than one trigger is active, the later one wins, so pressed overrides hover.
        State(UIElement.IsMouseOverProperty, Wash, Hairline);
        State(ButtonBase.IsPressedProperty, Soft, Accent);
        // Added last so its accent border wins over hover and pressed; the 2-pixel border takes
        // the place of the focus visual, which the style turns off.
        var focus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, Accent, "Frame"));
        focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "Frame"));
        template.Triggers.Add(focus);
        return new Style(typeof(Button))
        {
            Setters =
            {
                new Setter(Control.TemplateProperty, template),
                new Setter(Control.BackgroundProperty, Brushes.Transparent),
                new Setter(Control.BorderBrushProperty, Brushes.Transparent),
                new Setter(Control.BorderThicknessProperty, new Thickness(1)),
                new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(FrameworkElement.FocusVisualStyleProperty, null),
                new Setter(FrameworkElement.CursorProperty, Cursors.Hand)
            }
        };
    }

    /// <summary>
    /// Uniform stretch scales any path data into the size box, and because it is not hit-testable,
    /// clicks reach the button.
    /// </summary>
    private static Path Icon(string data, Brush stroke, double size) => new()
    {
        Data = Geometry.Parse(data),
        Stroke = stroke,
        StrokeThickness = 1.5,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        Stretch = Stretch.Uniform,
        Width = size,
        Height = size,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false
    };

    /// <summary>
    /// For example, at 460 by 300 the layout is narrow but not compact: side margins of 14, a top
    /// margin of 28, two tile columns and a 21-point heading.
    /// </summary>
    private void ApplySurfaceMetrics()
    {
        var narrow = ActualWidth < 480;
        var compact = ActualHeight < 280;
        var side = narrow ? 14 : 30;
        body.Margin = new Thickness(side, compact ? 8 : 28, side, 8);
        footer.Margin = new Thickness(side, 0, side, compact ? 3 : 10);
        shortcutsTitle.Margin = new Thickness(0, compact ? 5 : 19, 0, compact ? 5 : 13);
        favoritesTitle.Margin = new Thickness(0, compact ? 8 : 20, 0, 6);
        heading.FontSize = narrow ? 21 : 27;
        tiles.Columns = narrow ? 2 : 4;
    }

    private static Brush Ink(int rgb)
    {
        // Each shift moves one channel into the low byte, and the byte cast drops the higher bits;
        // for example, 0x123456 gives R 0x12, G 0x34 and B 0x56.
        var color = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        var brush = new SolidColorBrush(color);
        // Freezing makes the brush immutable, so it can be shared as a static across instances and
        // threads.
        brush.Freeze();
        return brush;
    }
}
