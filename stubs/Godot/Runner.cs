// The runner for the plain stand-in of the Godot engine API (not Godot): it does the engine's part and no more.
// It builds the tree (a 1920×1080 root viewport), adds GameRoot as the autoload /root/GameRoot and Boot as the
// main scene, and runs frames of 1/60 s until the game quits. With --e2e= or --shots= it runs them as fast as
// it can; otherwise it is the game in text: it prints the visible screen and takes commands from stdin.
using System.Globalization;
using System.Text.RegularExpressions;
using Ralnoza.Game.App;

namespace Godot;

internal static class Runner
{
    private const double Delta = 1.0 / 60;
    private const string Help = "commands: click <text> [#n] [at <n>%], type <text>, key <name>, move <dx> <dy>, wait <seconds>, quit";
    private static Vector2 _mouse;

    private static int Main(string[] args)
    {
        var dash = Array.IndexOf(args, "--");
        OS.UserArgs = dash < 0 ? args : args[(dash + 1)..];
        Directory.CreateDirectory(ProjectSettings.User);
        var tree = new SceneTree(new Vector2(1920, 1080));
        tree.Root.AddChild(new GameRoot { Name = "GameRoot" });
        // The main scene's root fills the window and lets clicks on its empty space through to the room.
        var boot = new Boot { Name = "Boot", MouseFilter = Control.MouseFilterEnum.Ignore };
        boot.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        tree.Root.AddChild(boot);
        if (OS.UserArgs.Any(a => a.StartsWith("--e2e=") || a.StartsWith("--shots=")))
            while (tree.ExitCode is null) tree.Frame(Delta);
        else Play(tree);
        tree.Finish();
        return tree.ExitCode ?? 0;
    }

    /// <summary>The game in text: after each command it runs frames until the game settles, then shows the screen.</summary>
    private static void Play(SceneTree tree)
    {
        Settle(tree);
        Show(tree);
        while (tree.ExitCode is null && Console.ReadLine() is { } line)
        {
            if (Console.IsInputRedirected) Console.WriteLine("> " + line);
            var parts = line.Trim().Split(' ', 2);
            var rest = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0].ToLowerInvariant())
            {
                case "quit": tree.Quit(); continue;
                case "click": Click(tree, rest); break;
                case "type": Type(tree, rest); break;
                case "key": Press(rest); break;
                case "move" when rest.Split(' ') is [var dx, var dy] && float.TryParse(dx, CultureInfo.InvariantCulture, out var x)
                                                                   && float.TryParse(dy, CultureInfo.InvariantCulture, out var y):
                    // The mouse moved by that much, as when looking around with it captured.
                    _mouse += new Vector2(x, y);
                    Input.ParseInputEvent(new InputEventMouseMotion { Position = _mouse, GlobalPosition = _mouse, Relative = new Vector2(x, y) });
                    break;
                case "wait" when double.TryParse(rest, CultureInfo.InvariantCulture, out var seconds):
                    Run(tree, (int)Math.Round(seconds / Delta));
                    break;
                case "": break;
                default: Console.WriteLine(Help); continue;
            }
            Settle(tree);
            if (tree.ExitCode is null) Show(tree);
        }
        // The end of the input quits.
        tree.ExitCode ??= 0;
    }

    private static void Run(SceneTree tree, int frames)
    {
        for (var i = 0; i < frames && tree.ExitCode is null; i++) tree.Frame(Delta);
    }

    /// <summary>Frames until half a second has passed with no timer or tween pending, or 2.5 s in all.</summary>
    private static void Settle(SceneTree tree)
    {
        for (int frame = 0, idle = 0; frame < 150 && idle < 30 && tree.ExitCode is null; frame++)
        {
            tree.Frame(Delta);
            idle = tree.Busy ? 0 : idle + 1;
        }
    }

    /// <summary>The visible controls in drawing order (canvas layer, then tree order).</summary>
    private static List<Control> Shown(SceneTree tree)
    {
        var shown = new List<Control>();
        void Visit(Control c)
        {
            if (!c.Visible) return;
            shown.Add(c);
            foreach (var child in c.Kids) if (child is Control k) Visit(k);
        }
        tree.Layout();
        foreach (var root in tree.Root.Roots()) Visit(root);
        return shown;
    }

    /// <summary>One line per text on screen; what sits in one row (HBox, flow) shares a line.</summary>
    private static void Show(SceneTree tree)
    {
        var lines = new List<string>();
        void Dump(Control c, List<string>? row)
        {
            if (!c.Visible) return;
            if (c.ScreenText is { } text)
            {
                if (row is null) lines.AddRange(text.Split('\n'));
                else row.Add(text.Replace('\n', ' '));
            }
            var own = row is null && c is HBoxContainer or FlowContainer ? new List<string>() : row;
            foreach (var child in c.Kids) if (child is Control k) Dump(k, own);
            if (own != row && own!.Count > 0) lines.Add(string.Join("  ", own));
        }
        tree.Layout();
        foreach (var root in tree.Root.Roots()) Dump(root, null);
        Console.WriteLine("----");
        foreach (var line in lines) Console.WriteLine(line);
    }

    /// <summary>The visible control whose text matches — exactly, else at its start, else anywhere; one a click
    /// would reach before one covered by something else, buttons and fields before labels; "#n" takes the n-th.</summary>
    private static Control? Pick(SceneTree tree, string text)
    {
        var nth = 1;
        if (Regex.Match(text, @"^(.*\S)\s+#(\d+)$") is { Success: true } m) (text, nth) = (m.Groups[1].Value, int.Parse(m.Groups[2].Value));
        var shown = Shown(tree);
        foreach (var test in new Func<string, bool>[]
        {
            n => n.Equals(text, StringComparison.OrdinalIgnoreCase),
            n => n.StartsWith(text, StringComparison.OrdinalIgnoreCase),
            n => n.Contains(text, StringComparison.OrdinalIgnoreCase),
        })
        {
            var hits = shown.Where(c => c.Names.Any(n => n.Length > 0 && test(n.Trim())))
                .OrderBy(c => !Reached(tree, c)).ThenBy(c => c is Label).ToList();
            if (hits.Count >= nth) return hits[nth - 1];
        }
        return null;
    }

    /// <summary>A left click at the control's centre (or "at n%" across it, as on a slider's track), through the input
    /// path; scroll containers scroll it into view first.</summary>
    private static void Click(SceneTree tree, string text)
    {
        var across = 0.5f;
        if (Regex.Match(text, @"^(.*\S)\s+at\s+(\d+)%$") is { Success: true } m) (text, across) = (m.Groups[1].Value, int.Parse(m.Groups[2].Value) / 100f);
        if (Pick(tree, text) is not { } target)
        {
            Console.WriteLine($"(nothing on screen reads \"{text}\")");
            return;
        }
        for (var n = target.Parent; n is not null; n = n.Parent)
            if (n is ScrollContainer scroll)
            {
                var top = target.GlobalPos.Y - scroll.GlobalPos.Y;
                if (top < 0) scroll.Scroll += top;
                else if (top + target.Sz.Y > scroll.Sz.Y) scroll.Scroll += top + target.Sz.Y - scroll.Sz.Y;
            }
        tree.Layout();
        var rect = target.GetGlobalRect();
        var at = rect.Position + new Vector2(Math.Min(rect.Size.X * across, rect.Size.X - 1), rect.Size.Y / 2);
        if (!Reached(tree, target)) Console.WriteLine($"(\"{text}\" is covered there: the click goes to what is on top)");
        Input.ParseInputEvent(new InputEventMouseMotion { Position = at, GlobalPosition = at, Relative = at - _mouse });
        _mouse = at;
        foreach (var pressed in new[] { true, false })
            Input.ParseInputEvent(new InputEventMouseButton { Position = at, GlobalPosition = at, ButtonIndex = MouseButton.Left, Pressed = pressed });
    }

    /// <summary>Whether a click at the control's centre lands on it (or on the parent that takes its clicks).</summary>
    private static bool Reached(SceneTree tree, Control c)
    {
        var hit = tree.Root.ControlAt(c.GetGlobalRect().GetCenter());
        Node? n = c;
        while (n is not null && n != hit) n = n.Parent;
        return n is not null;
    }

    private static void Type(SceneTree tree, string text)
    {
        switch (tree.Root.KeyFocus)
        {
            case LineEdit line: line.Insert(text); break;
            case TextEdit edit: edit.Insert(text); break;
            default: Console.WriteLine("(no field has the focus: click one first)"); break;
        }
    }

    private static void Press(string name)
    {
        Key? key = name.ToLowerInvariant() switch
        {
            "escape" or "esc" => Key.Escape, "enter" or "return" => Key.Enter, "space" => Key.Space, "tab" => Key.Tab,
            "backspace" => Key.Backspace, "up" => Key.Up, "down" => Key.Down,
            [var c] when char.IsAsciiLetterOrDigit(c) => (Key)char.ToUpperInvariant(c),
            ['f', .. var n] when int.TryParse(n, out var f) && f is >= 1 and <= 12 => Key.F10 + (f - 10),
            _ => null,
        };
        if (key is null)
        {
            Console.WriteLine($"(no key \"{name}\": escape, enter, space, tab, backspace, up, down, f1-f12, a letter or digit)");
            return;
        }
        foreach (var pressed in new[] { true, false })
            Input.ParseInputEvent(new InputEventKey { Keycode = key.Value, PhysicalKeycode = key.Value, Pressed = pressed });
    }
}
