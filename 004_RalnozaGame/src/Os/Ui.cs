using Godot;

namespace Ralnoza.Game.Os;

/// <summary>
/// Nox Drive's widget language (docs/science-fiction/07-user-experience.md). Monospace terminal
/// aesthetic: cyan screen text, darkest edges, hairline borders, no modal chaos. The palette and fonts
/// are Nox's, not Godot's grey defaults. One <see cref="Theme"/> is built once and applied to every
/// window so nothing drifts.
/// </summary>
public static class Ui
{
    // ------------------------------------------------------------- shared resources

    /// <summary>
    /// Loaded lazily and memoised, so each font is read from disk once no matter how many labels
    /// use it.
    /// </summary>
    private static Font? _mono, _monoBold, _display, _displayBold;
    public static Font Mono => _mono ??= GD.Load<Font>("res://assets/fonts/JetBrainsMono-Regular.ttf");
    public static Font MonoBold => _monoBold ??= GD.Load<Font>("res://assets/fonts/JetBrainsMono-Bold.ttf");
    // Display face: Rajdhani, not the mono.
    public static Font Display => _display ??= GD.Load<Font>("res://assets/fonts/Rajdhani-Medium.ttf");
    public static Font DisplayBold => _displayBold ??= GD.Load<Font>("res://assets/fonts/Rajdhani-SemiBold.ttf");

    /// <summary>Drops the cached resources when a scene unloads (game quit), so their owner can free them.</summary>
    public static void Release()
    {
        // Clears only this class's references; the next access through a font property reloads
        // from disk.
        _mono = _monoBold = _display = _displayBold = null;
    }

    /// <summary>
    /// A null border means no border at all: the width is forced to 0 whatever borderWidth says, so
    /// a caller cannot get a transparent but space-taking edge by passing null.
    /// </summary>
    public static StyleBoxFlat Box(Color background, Color? border = null, int borderWidth = 1, int radius = 2,
        float margin = 8)
    {
        var style = new StyleBoxFlat
        {
            BgColor = background,
            BorderColor = border ?? Colors.Transparent,
        };
        // Because of the check on border, an explicit transparent colour still keeps borderWidth
        // pixels of space, while null takes none.
        style.SetBorderWidthAll(border is null ? 0 : borderWidth);
        style.SetCornerRadiusAll(radius);
        style.SetContentMarginAll(margin);
        return style;
    }

    /// <summary>The single Nox theme. Applied to the game tree in <c>Main.cs</c>.</summary>
    public static Theme BuildTheme()
    {
        // Built on every call, so each call yields a separate Theme with its own style boxes and
        // no state shared with another.
        var theme = new Theme
        {
            DefaultFont = Mono,
            DefaultFontSize = 15,
        };

        theme.SetColor("font_color", "Label", Palette.Text);

        // ------------------------------------------------------------- buttons
        theme.SetStylebox("normal", "Button", Box(Palette.Bg2, Palette.Line, margin: 6));
        theme.SetStylebox("hover", "Button", Box(Palette.Bg3, Palette.Cyan, margin: 6));
        theme.SetStylebox("pressed", "Button", Box(Palette.Alpha(Palette.Cyan, 0.25f), Palette.Cyan, margin: 6));
        theme.SetStylebox("disabled", "Button", Box(Palette.Bg1, Palette.Alpha(Palette.Line, 0.5f), margin: 6));
        // An empty focus box, so a focused button looks the same as an unfocused one; Btn also
        // sets FocusMode to None.
        theme.SetStylebox("focus", "Button", new StyleBoxEmpty());
        theme.SetColor("font_color", "Button", Palette.Text);
        theme.SetColor("font_hover_color", "Button", Palette.Cyan);
        theme.SetColor("font_pressed_color", "Button", Colors.White);
        theme.SetColor("font_disabled_color", "Button", Palette.Faint);

        // ------------------------------------------------------------- fields
        theme.SetStylebox("normal", "LineEdit", Box(Palette.Bg0, Palette.Line, margin: 6));
        theme.SetStylebox("focus", "LineEdit", Box(Palette.Bg0, Palette.Cyan, margin: 6));
        theme.SetColor("font_color", "LineEdit", Palette.Text);
        theme.SetColor("font_placeholder_color", "LineEdit", Palette.Faint);
        theme.SetColor("caret_color", "LineEdit", Palette.Cyan);

        // ------------------------------------------------------------- panels
        theme.SetStylebox("panel", "PanelContainer", Box(Palette.Bg1, Palette.Line));
        theme.SetStylebox("panel", "TooltipPanel", Box(Palette.Bg3, Palette.LineBright, margin: 6));
        theme.SetColor("font_color", "TooltipLabel", Palette.Text);

        // ------------------------------------------------------------- progress bars
        theme.SetStylebox("background", "ProgressBar", Box(Palette.Bg0, Palette.Line, radius: 2, margin: 0));
        // Margin 0 on both the background and the fill, so the fill runs flush to the bar's edges
        // and the bar's height is exactly its minimum height.
        theme.SetStylebox("fill", "ProgressBar", Box(Palette.Cyan, null, radius: 2, margin: 0));

        // ------------------------------------------------------------- scroll bars
        // Godot's defaults are wide; scrolling lists want a hairline.
        var track = Box(Palette.Alpha(Palette.Line, 0.4f), null, radius: 3, margin: 3);
        var grab = Box(Palette.LineBright, null, radius: 3, margin: 3);
        theme.SetStylebox("scroll", "VScrollBar", track);
        theme.SetStylebox("grabber", "VScrollBar", grab);
        theme.SetStylebox("grabber_highlight", "VScrollBar", Box(Palette.Cyan, null, radius: 3, margin: 3));
        theme.SetStylebox("grabber_pressed", "VScrollBar", Box(Palette.Cyan, null, radius: 3, margin: 3));

        // ------------------------------------------------------------- rich text
        theme.SetStylebox("normal", "RichTextLabel", new StyleBoxEmpty());
        theme.SetColor("default_color", "RichTextLabel", Palette.Text);
        theme.SetFont("normal_font", "RichTextLabel", Mono);
        theme.SetFont("bold_font", "RichTextLabel", MonoBold);

        // ------------------------------------------------------------- separators
        theme.SetConstant("separation", "HSeparator", 10);
        var sep = new StyleBoxLine { Color = Palette.Line, Thickness = 1 };
        theme.SetStylebox("separator", "HSeparator", sep);

        return theme;
    }

    // ------------------------------------------------------------- factories
    //
    // Windows are built in code, once, against live game state. Rebuilding a window per refresh keeps
    // the code linear.

    public static Label Text(string text, int size = 15, Color? color = null)
    {
        var label = new Label
        {
            Text = text,
            // VerticalAlignment.Center, not left at Top: a mono Label's line box is sized to its font
            // metrics, which are taller than its em height, so a top-aligned label floats above the
            // middle of the row it sits in and the cluster next to it looks off-centre. Centring the
            // label's own box puts the glyphs on the row's axis regardless of the font.
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Set as a per-label override, so it wins over the theme's DefaultFontSize of 15 even when
        // the size equals it.
        label.AddThemeFontSizeOverride("font_size", size);
        // With no colour given, the label keeps the theme's Label font_color.
        if (color is { } c)
        {
            label.AddThemeColorOverride("font_color", c);
        }
        return label;
    }

    /// <summary>An angular condensed heading for structure: rank, section names, event names.</summary>
    public static Label Heading(string text = "", int size = 18, Color? color = null)
    {
        // Upper-cased with the invariant culture, so the heading's casing does not depend on the
        // machine's locale.
        var label = Text(text.ToUpperInvariant(), size, color ?? Palette.Cyan);
        label.AddThemeFontOverride("font", DisplayBold);
        return label;
    }

    /// <summary>
    /// Long prose that wraps at word boundaries and fills the width it is given: a briefing, an
    /// Eula, a lore entry.
    /// </summary>
    public static Label Wrapped(string text, int size = 14, Color? color = null)
    {
        var label = Text(text, size, color);
        // Word wrap only works when the label gets a width from its parent; ExpandFill gives it
        // one in an HBox.
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return label;
    }

    public static Button Btn(string text, System.Action onPressed, ButtonKind kind = ButtonKind.Normal,
        string? tooltip = null)
    {
        var button = new Button
        {
            Text = text,
            FocusMode = Control.FocusModeEnum.None,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
        };
        if (tooltip is not null)
        {
            button.TooltipText = tooltip;
        }
        switch (kind)
        {
            case ButtonKind.Primary:
                // The Primary and Ghost kinds only override "normal", so on hover and press they
                // fall back to the theme's cyan boxes.
                button.AddThemeStyleboxOverride("normal", Box(Palette.Alpha(Palette.Cyan, 0.14f), Palette.Cyan, margin: 6));
                button.AddThemeColorOverride("font_color", Palette.Cyan);
                break;
            case ButtonKind.Danger:
                button.AddThemeStyleboxOverride("normal", Box(Palette.Alpha(Palette.Danger, 0.12f), Palette.Danger, margin: 6));
                button.AddThemeStyleboxOverride("hover", Box(Palette.Alpha(Palette.Danger, 0.3f), Palette.Danger, margin: 6));
                button.AddThemeColorOverride("font_color", Palette.Danger);
                button.AddThemeColorOverride("font_hover_color", Colors.White);
                break;
            case ButtonKind.Ghost:
                button.AddThemeStyleboxOverride("normal", Box(Colors.Transparent, null, margin: 6));
                button.AddThemeColorOverride("font_color", Palette.Dim);
                break;
        }
        // The handler is attached once here. Buttons are rebuilt along with their window, so one
        // is never subscribed twice.
        button.Pressed += onPressed;
        return button;
    }

    /// <summary>
    /// The separation comes before the params children, so a caller who passes children must also
    /// pass a separation.
    /// </summary>
    public static HBoxContainer Row(int separation = 8, params Control[] children)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", separation);
        foreach (var child in children)
        {
            row.AddChild(child);
        }
        return row;
    }

    public static VBoxContainer Col(int separation = 6, params Control[] children)
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", separation);
        foreach (var child in children)
        {
            col.AddChild(child);
        }
        return col;
    }

    /// <summary>Spreads to fill. Use in HBoxes that need a right-hand cluster (nav buttons, route status).</summary>
    public static Control Spacer()
    {
        // MouseFilter.Ignore lets clicks on the empty stretch go through to the controls behind
        // it.
        return new Control
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
    }

    public static T Expand<T>(T control) where T : Control
    {
        control.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return control;
    }

    /// <summary>
    /// A thin 0..1 bar with the given fill colour: integrity, connection progress, breach failure.
    /// </summary>
    public static ProgressBar Bar(Color fill, float height = 8, float width = 0)
    {
        var bar = new ProgressBar
        {
            MinValue = 0,
            MaxValue = 1,
            Step = 0.001,
            ShowPercentage = false,
            CustomMinimumSize = new Vector2(width, height),
        };
        bar.AddThemeStyleboxOverride("fill", Box(fill, null, radius: 1, margin: 0));
        // Vertically centred rather than stretched, so the bar keeps its own height inside a taller row.
        bar.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        return bar;
    }

    /// <summary>
    /// A bordered rectangle: a contract on the board, a route hop in the connection.
    /// </summary>
    public static PanelContainer Card(Control content, Color? border = null, Color? background = null)
    {
        var card = new PanelContainer();
        card.AddThemeStyleboxOverride("panel", Box(background ?? Palette.Bg2, border ?? Palette.Line, margin: 10));
        card.AddChild(content);
        return card;
    }

    /// <summary>
    /// A scrolling list, because every list overruns the window: the log, the modules, the
    /// contract board. Scrolls vertically only. Children added later land in an expanded column,
    /// which is what you want: a ScrollContainer passes its full width down, so a card inside one
    /// fills the list width instead of shrink-centring.
    /// </summary>
    public static (ScrollContainer Scroll, VBoxContainer List) ScrollList(int separation = 6)
    {
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        var list = Col(separation);
        // The column is set to ExpandFill so it takes the width the ScrollContainer passes down.
        list.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        scroll.AddChild(list);
        return (scroll, list);
    }

    public static void Clear(Node container)
    {
        // RemoveChild runs before QueueFree, so a rebuild straight afterwards does not find the
        // old children still in the tree until the end of the frame.
        foreach (var child in container.GetChildren())
        {
            container.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>
    /// 2300 to "2 300 cr", with a thin space as the group separator. Culture-invariant: "N0" follows
    /// CurrentCulture otherwise, and the amount shown must not depend on the machine's locale.
    /// </summary>
    public static string Credits(long amount)
    {
        // Under the invariant culture, N0 groups with commas and rounds away fractions. Each comma
        // is then turned into U+2009, so -12345 gives "-12 345 cr".
        return amount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
            .Replace(',', '\u2009') + " cr";
    }
}
