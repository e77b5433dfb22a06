// A plain stand-in for the Godot engine API (not Godot): the node tree, the scene tree and its frame,
// timers, tweens, viewports and canvas layers.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Godot;

public class Node : GodotObject
{
    public enum InternalMode { Disabled, Front, Back }

    private static int _autoNames;
    private readonly List<Node> _children = [];
    private Node? _parent;
    private bool _readyFirst = true;
    internal SceneTree? Tree;
    internal bool ReadyNotified, Processing = true;

    public StringName Name { get; set; } = "";

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }

    internal bool Inside => Tree is not null;
    internal Node? Parent => _parent;
    internal List<Node> Kids => _children;

    public SceneTree GetTree() => Tree!;
    public Node GetParent() => _parent!;
    /// <summary>
    /// Parents are walked even outside the tree, so a detached node under a Viewport still finds
    /// it. Godot returns null until the node has entered the tree.
    /// </summary>
    public Viewport GetViewport()
    {
        for (var n = this; n is not null; n = n._parent)
            if (n is Viewport v) return v;
        return null!;
    }

    /// <summary>
    /// forceReadableName and the internal mode are ignored. An unnamed node always gets an @-name,
    /// and an internal child is appended and counted like any other. Godot keeps Front and Back
    /// children apart and leaves them out of GetChildCount and GetChildren unless asked.
    /// </summary>
    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node._parent is not null || node == this)
        {
            GD.PushError($"Can't add child '{node.Name}' to '{Name}', already has a parent.");
            return;
        }
        if (string.IsNullOrEmpty(node.Name)) node.Name = $"@{node.GodotClass}@{++_autoNames}";
        node._parent = this;
        _children.Add(node);
        if (Tree is null) return;
        node.EnterTree(Tree);
        // A child added before its parent is ready gets its _Ready with the parent's, bottom-up.
        if (ReadyNotified) node.PropagateReady();
    }

    public void RemoveChild(Node node)
    {
        if (node._parent != this)
        {
            GD.PushError($"Cannot remove child '{node.Name}' as it's not a child of '{Name}'.");
            return;
        }
        if (node.Inside) node.ExitTree();
        _children.Remove(node);
        node._parent = null;
    }

    internal void EnterTree(SceneTree tree)
    {
        Tree = tree;
        StandIn.Safe(_EnterTree);
        OnEnterTree();
        tree.RaiseNodeAdded(this);
        foreach (var child in _children.ToArray())
            if (child._parent == this && !child.Inside) child.EnterTree(tree);
    }

    internal void PropagateReady()
    {
        ReadyNotified = true;
        foreach (var child in _children.ToArray())
            if (child._parent == this && child.Inside) child.PropagateReady();
        if (_readyFirst && Inside)
        {
            _readyFirst = false;
            StandIn.Safe(_Ready);
        }
    }

    internal void ExitTree()
    {
        for (var i = _children.Count - 1; i >= 0; i--)
            if (i < _children.Count && _children[i].Inside) _children[i].ExitTree();
        StandIn.Safe(_ExitTree);
        OnExitTree();
        Tree = null;
        ReadyNotified = false;
    }

    internal virtual void OnEnterTree() { }
    internal virtual void OnExitTree() { }

    internal override void OnFree()
    {
        _parent?.RemoveChild(this);
        foreach (var child in _children.ToArray())
        {
            child._parent = null;
            child.Free();
        }
        _children.Clear();
    }

    public void QueueFree() => SceneTree.Current?.DeleteQueue.Add(this);
    public void SetProcess(bool enable) => Processing = enable;
    public Tween CreateTween() => (Tree ?? SceneTree.Current)!.AddTween(new Tween(this));

    public int GetChildCount(bool includeInternal = false) => _children.Count;
    public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);
    public Node GetChild(int idx, bool includeInternal = false) => _children[idx < 0 ? idx + _children.Count : idx];
    public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx);
    public int GetIndex(bool includeInternal = false) => _parent?._children.IndexOf(this) ?? -1;

    /// <summary>
    /// A node that is not a child is skipped silently, and an index out of range is clamped. Godot
    /// reports an error and leaves the order as it was.
    /// </summary>
    public void MoveChild(Node childNode, int toIndex)
    {
        if (!_children.Remove(childNode)) return;
        if (toIndex < 0) toIndex += _children.Count + 1;
        _children.Insert(Math.Clamp(toIndex, 0, _children.Count), childNode);
    }

    /// <summary>Nodes created in code have no owner, so only <paramref name="owned"/> = false finds anything.</summary>
    public Node FindChild(string pattern, bool recursive = true, bool owned = true) =>
        FindChildren(pattern, "", recursive, owned).FirstOrDefault()!;

    public Collections.Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
    {
        var found = new List<Node>();
        if (!owned)
        {
            var match = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
            void Visit(Node n)
            {
                foreach (var child in n._children)
                {
                    if (match.IsMatch(child.Name) && (type == "" || child.IsClass(type))) found.Add(child);
                    if (recursive) Visit(child);
                }
            }
            Visit(this);
        }
        return new(found);
    }

    /// <summary>Every node of the subtree in tree order; Godot's viewports own what is under them unless asked in.</summary>
    internal static List<Node> All(Node top, bool intoSubViewports = true)
    {
        var list = new List<Node>();
        void Visit(Node n)
        {
            list.Add(n);
            if (n is Viewport && n != top && !intoSubViewports) return;
            foreach (var child in n._children) Visit(child);
        }
        Visit(top);
        return list;
    }
}

public class MainLoop : GodotObject { }

/// <summary>The tree of nodes and its frame. The runner creates one and calls <see cref="Frame"/>.</summary>
public class SceneTree : MainLoop
{
    public class SignalName { public static readonly StringName ProcessFrame = "process_frame"; }
    public delegate void NodeAddedEventHandler(Node node);
    public event NodeAddedEventHandler? NodeAdded;

    internal static SceneTree? Current;
    internal readonly Viewport Root;
    internal int? ExitCode;
    internal readonly Queue<Action> Deferred = new();
    internal readonly List<Node> DeleteQueue = [];
    internal readonly List<SceneTreeTimer> Timers = [];
    internal readonly List<Tween> Tweens = [];
    private readonly MainThreadContext _context = new();

    internal SceneTree(Vector2 size)
    {
        Current = this;
        SynchronizationContext.SetSynchronizationContext(_context);
        Root = new Viewport { Name = "root", VpSize = size };
        Root.EnterTree(this);
        Root.PropagateReady();
    }

    /// <summary>Ends the run after this frame with that exit code.</summary>
    public void Quit(int exitCode = 0) => ExitCode = exitCode;

    /// <summary>
    /// The three flags are ignored. Every timer counts down once a frame in Frame, with no pause,
    /// physics step or time scale.
    /// </summary>
    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false,
        bool ignoreTimeScale = false)
    {
        var timer = new SceneTreeTimer { Left = timeSec };
        Timers.Add(timer);
        return timer;
    }

    internal Tween AddTween(Tween tween) { Tweens.Add(tween); return tween; }
    internal void RaiseNodeAdded(Node node) => StandIn.Safe(() => NodeAdded?.Invoke(node));
    internal bool Busy => Timers.Count > 0 || Tweens.Count > 0;

    /// <summary>One frame in Godot's order: input, process_frame, _Process, deferred calls, frees, timers,
    /// tweens, await continuations, layout and drawing, frame_post_draw.</summary>
    internal void Frame(double delta)
    {
        Input.Flush(Root);
        Emit(SignalName.ProcessFrame);
        FlushDeferred();
        foreach (var node in Node.All(Root))
            if (node.Inside && node.Processing) StandIn.Safe(() => node._Process(delta));
        FlushDeferred();
        var doomed = DeleteQueue.ToList();
        DeleteQueue.Clear();
        foreach (var node in doomed) node.Free();
        foreach (var timer in Timers.ToList())
        {
            if ((timer.Left -= delta) > 1e-6) continue;
            Timers.Remove(timer);
            timer.Emit(SceneTreeTimer.SignalName.Timeout);
        }
        foreach (var tween in Tweens.ToList())
            if (!tween.Advance(delta)) Tweens.Remove(tween);
        FlushDeferred();
        _context.Pump();
        FlushDeferred();
        Draw();
        RenderingServer.Singleton.Emit(RenderingServerInstance.SignalName.FramePostDraw);
    }

    private void FlushDeferred()
    {
        while (Deferred.TryDequeue(out var call)) StandIn.Safe(call);
    }

    /// <summary>Lays out every control, then calls _Draw where a redraw is due.</summary>
    internal void Draw()
    {
        Layout();
        foreach (var node in Node.All(Root))
            if (node is CanvasItem { Redraw: true } item && item.IsVisibleInTree())
            {
                item.Redraw = false;
                StandIn.Safe(item._Draw);
            }
    }

    internal void Layout()
    {
        Control.Pass++;
        Control.Laying = true;
        foreach (var node in Node.All(Root))
            if (node is Control { Visible: true } c && c.Parent is not CanvasItem)
                c.Arrange(c.GetViewport().VpSize);
        Control.Laying = false;
    }

    /// <summary>Godot's shutdown: frees what was queued and takes every node out of the tree.</summary>
    internal void Finish()
    {
        foreach (var node in DeleteQueue) node.Free();
        Root.ExitTree();
    }
}

public class SceneTreeTimer : RefCounted
{
    public class SignalName { public static readonly StringName Timeout = "timeout"; }
    internal double Left;
}

/// <summary>Runs its steps one after another over frames; a property step sets its final value when its time is up.</summary>
public class Tween : RefCounted
{
    public enum EaseType { In, Out, InOut, OutIn }
    public enum TransitionType { Linear, Sine, Quint, Quart, Quad, Expo, Elastic, Cubic }

    private readonly List<Tweener> _steps = [];
    private readonly Node _bound;
    private double _elapsed;
    internal Tween(Node bound) => _bound = bound;

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
        Add(new PropertyTweener(@object, property, finalVal) { Duration = duration });
    public CallbackTweener TweenCallback(Callable callback) => Add(new CallbackTweener(callback));
    public IntervalTweener TweenInterval(double time) => Add(new IntervalTweener { Duration = time });

    private T Add<T>(T step) where T : Tweener { _steps.Add(step); return step; }

    /// <summary>False once the tween is done, or killed because its node was freed.</summary>
    internal bool Advance(double delta)
    {
        if (_bound.Freed) return false;
        if (!_bound.Inside) return true;
        _elapsed += delta;
        while (_steps.Count > 0 && _elapsed + 1e-6 >= _steps[0].Duration)
        {
            var step = _steps[0];
            _steps.RemoveAt(0);
            _elapsed -= step.Duration;
            StandIn.Safe(step.Finish);
        }
        return _steps.Count > 0;
    }
}

public class Tweener : RefCounted
{
    internal double Duration;
    internal virtual void Finish() { }
}

public class IntervalTweener : Tweener { }

public class CallbackTweener : Tweener
{
    private readonly Callable _callback;
    internal CallbackTweener(Callable callback) => _callback = callback;
    internal override void Finish() => _callback.Call();
}

public class PropertyTweener : Tweener
{
    private readonly GodotObject _target;
    private readonly string _path;
    private readonly Variant _final;
    internal PropertyTweener(GodotObject target, string path, Variant final) => (_target, _path, _final) = (target, path, final);

    /// <summary>
    /// Ease and transition are ignored here, since no in-between values are set. Godot interpolates
    /// along the chosen curve.
    /// </summary>
    public PropertyTweener SetEase(Tween.EaseType ease) => this;
    public PropertyTweener SetTrans(Tween.TransitionType trans) => this;

    /// <summary>Sets the C# property the path names ("global_transform", or "modulate:a" for one field of it).</summary>
    internal override void Finish()
    {
        if (_target.Freed) return;
        var parts = _path.Split(':');
        var property = _target.GetType().GetProperty(Pascal(parts[0]))!;
        if (parts.Length == 1)
        {
            property.SetValue(_target, Fit(_final.Obj, property.PropertyType));
            return;
        }
        var boxed = property.GetValue(_target)!;
        var field = boxed.GetType().GetField(Pascal(parts[1]))!;
        field.SetValue(boxed, Fit(_final.Obj, field.FieldType));
        property.SetValue(_target, boxed);
    }

    private static string Pascal(string snake) =>
        string.Concat(snake.Split('_').Select(p => p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p[1..]));

    private static object? Fit(object? value, Type type) => type.IsPrimitive ? Convert.ChangeType(value, type) : value;
}

/// <summary>Runs await continuations on the main loop, once a frame.</summary>
internal sealed class MainThreadContext : SynchronizationContext
{
    private readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _queue = new();
    public override void Post(SendOrPostCallback d, object? state) => _queue.Enqueue((d, state));
    public override SynchronizationContext CreateCopy() => this;

    internal void Pump()
    {
        for (var n = _queue.Count; n > 0 && _queue.TryDequeue(out var item); n--)
            StandIn.Safe(() => item.Callback(item.State));
    }
}

public partial class Viewport : Node
{
    internal Vector2 VpSize;
    internal Viewport() { }
    public bool HandleInputLocally { get; set; } = true;
    public bool TransparentBg { get; set; }
    public ViewportTexture GetTexture() => new(this);
}

public class SubViewport : Viewport
{
    public enum UpdateMode { Disabled, Once, WhenVisible, WhenParentVisible, Always }
    public SubViewport() => VpSize = new(512, 512);
    public Vector2I Size { get => new((int)VpSize.X, (int)VpSize.Y); set => VpSize = new(value.X, value.Y); }
    public UpdateMode RenderTargetUpdateMode { get; set; } = UpdateMode.WhenVisible;
}

public class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
}

public static class RenderingServer
{
    public static RenderingServerInstance Singleton { get; } = new();
}

public class RenderingServerInstance : GodotObject
{
    public class SignalName { public static readonly StringName FramePostDraw = "frame_post_draw"; }
}
