// Stands in for the Godot engine: the scene tree. Nodes enter a running tree and get _Ready
// once, input goes to _Input and then to _UnhandledKeyInput until a node marks it handled, each
// frame runs _PhysicsProcess, _Process and the queued redraws, and QueueFree takes effect at the
// end of the frame.
namespace Godot;

public enum Error
{
    Ok,
}

public readonly struct Variant
{
}

/// <summary>A name, as Godot interns it; plain strings convert to it.</summary>
public sealed class StringName(string name)
{
    public static implicit operator StringName(string name) => new(name);

    public override string ToString() => name;

    public override bool Equals(object? obj) => obj is StringName other && other.ToString() == name;

    public override int GetHashCode() => name.GetHashCode();
}

public class GodotObject
{
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        OnSignal(signal);
        return Error.Ok;
    }

    // What each kind of object does when one of its signals is emitted.
    private protected virtual void OnSignal(StringName signal)
    {
    }
}

public class Node : GodotObject
{
    public enum InternalMode
    {
        Disabled,
        Front,
        Back,
    }

    private readonly List<Node> _children = new();
    private Node? _parent;
    private SceneTree? _tree;
    private bool _readied;

    public virtual void _Ready()
    {
    }

    public virtual void _Input(InputEvent @event)
    {
    }

    public virtual void _UnhandledKeyInput(InputEvent @event)
    {
    }

    public virtual void _PhysicsProcess(double delta)
    {
    }

    public virtual void _Process(double delta)
    {
    }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        node._parent = this;
        _children.Add(node);
        if (_tree is not null) node.Enter(_tree);
    }

    public int GetChildCount(bool includeInternal = false) => _children.Count;

    public Node GetChild(int idx, bool includeInternal = false) => _children[idx];

    public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);

    public Node? GetParent() => _parent;

    public bool IsInsideTree() => _tree is not null;

    public SceneTree GetTree() => _tree ?? throw new InvalidOperationException("The node is not inside a tree.");

    public Viewport GetViewport() => GetTree().Root;

    /// <summary>Frees the node at the end of the frame.</summary>
    public void QueueFree()
    {
        if ((_tree ?? Engine.GetMainLoop()) is SceneTree tree) tree.QueueDelete(this);
        else Free();
    }

    internal void Free()
    {
        _parent?._children.Remove(this);
        _parent = null;
        Exit();
    }

    // Children enter first, then the node is ready: a parent's _Ready sees its children ready.
    private void Enter(SceneTree tree)
    {
        _tree = tree;
        foreach (var child in _children.ToArray()) child.Enter(tree);
        OnEnter();
        if (_readied) return;
        _readied = true;
        _Ready();
    }

    private void Exit()
    {
        _tree = null;
        foreach (var child in _children) child.Exit();
    }

    private protected virtual void OnEnter()
    {
    }

    /// <summary>This node and every node below it, in tree order.</summary>
    internal IEnumerable<Node> Subtree()
    {
        yield return this;
        foreach (var child in _children.ToArray())
        {
            foreach (var node in child.Subtree()) yield return node;
        }
    }

    internal void EnterAsRoot(SceneTree tree) => Enter(tree);
}

public class Viewport : Node
{
    private bool _handled;

    /// <summary>The size of the window the game is shown in.</summary>
    internal Vector2 Size { get; } = new(1152f, 648f);

    public void SetInputAsHandled() => _handled = true;

    /// <summary>
    /// An event for the tree: every node's _Input, deepest and last first, then for a key every
    /// node's _UnhandledKeyInput in the same order, stopping once a node marks it handled.
    /// </summary>
    public void PushInput(InputEvent @event, bool inLocalCoords = false)
    {
        _handled = false;
        var nodes = Subtree().Reverse().ToArray();
        foreach (var node in nodes)
        {
            if (_handled) return;
            if (node.IsInsideTree()) node._Input(@event);
        }

        if (@event is not InputEventKey) return;
        foreach (var node in nodes)
        {
            if (_handled) return;
            if (node.IsInsideTree()) node._UnhandledKeyInput(@event);
        }
    }
}

public class Window : Viewport
{
}

public class MainLoop : GodotObject
{
}

/// <summary>The running game: a root window whose nodes are stepped one frame at a time.</summary>
public class SceneTree : MainLoop
{
    private readonly List<Node> _deletions = new();

    public SceneTree()
    {
        Engine.MainLoop = this;
        Root.EnterAsRoot(this);
    }

    public Window Root { get; } = new();

    /// <summary>Whether <see cref="Quit"/> has been called, and with what code.</summary>
    public bool QuitRequested { get; private set; }

    public int ExitCode { get; private set; }

    public void Quit(int exitCode = 0)
    {
        QuitRequested = true;
        ExitCode = exitCode;
    }

    internal void QueueDelete(Node node)
    {
        if (!_deletions.Contains(node)) _deletions.Add(node);
    }

    /// <summary>
    /// One frame at the physics rate: every node's _PhysicsProcess and _Process in tree order, the
    /// nodes queued for freeing freed, and every queued redraw drawn.
    /// </summary>
    public void Step()
    {
        var delta = 1.0 / Engine.PhysicsTicksPerSecond;
        foreach (var node in Root.Subtree()) node._PhysicsProcess(delta);
        foreach (var node in Root.Subtree()) node._Process(delta);

        foreach (var node in _deletions) node.Free();
        _deletions.Clear();

        foreach (var item in Root.Subtree().OfType<CanvasItem>()) item.Redraw();
    }
}

public static class Engine
{
    internal const int PhysicsTicksPerSecond = 60;

    internal static MainLoop? MainLoop { get; set; }

    public static MainLoop? GetMainLoop() => MainLoop;

    public static bool IsEditorHint() => false;

    // The host steps exactly one physics tick a frame, so a frame is drawn on the tick.
    public static double GetPhysicsInterpolationFraction() => 0.0;

    public static double GetFramesPerSecond() => PhysicsTicksPerSecond;
}

public static class GD
{
    public static void Print(string what) => Console.WriteLine(what);
}

public static class OS
{
    public static bool IsDebugBuild() => true;
}

public static class ProjectSettings
{
    /// <summary>The folder "res://" stands for: where the game runs from, unless the player is started on another (Godot's --path).</summary>
    public static string ProjectPath { get; set; } = AppContext.BaseDirectory;

    public static string GlobalizePath(string path) =>
        path.StartsWith("res://", StringComparison.Ordinal)
            ? Path.Combine(ProjectPath, path["res://".Length..])
            : path;
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ToolAttribute : Attribute
{
}

public enum PropertyHint
{
    None,
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") : Attribute
{
    public PropertyHint Hint { get; } = hint;
    public string HintString { get; } = hintString;
}
