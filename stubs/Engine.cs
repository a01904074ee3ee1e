/*
 * Stand-in for the game engine's UI toolkit, which cannot be had here: only what the plug-in
 * calls, plus what the host's part needs to drive it. An element's size is its inline style, else
 * its stylesheet size; children flow left to right and wrap at the parent's width, and an absolute
 * child sits at its style's left and top. Scheduled items run when the host ticks a panel, and
 * the host sends pointer events to a panel, which dispatches them to the capturing element or to
 * the topmost pickable one under the pointer: trickle-down callbacks from the root, the target's
 * own, then the others upward.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float magnitude => (float)Math.Sqrt(x * x + y * y);

        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public Vector2 position => new Vector2(x, y);

        /// <summary>Left and top edges are inside, right and bottom edges outside.</summary>
        public bool Contains(Vector2 point) =>
            point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }
}

namespace UnityEngine.UIElements
{
    public enum Position { Relative, Absolute }
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum MouseButton { LeftMouse = 0 }
    public enum StyleKeyword { Null }

    /// <summary>An inline length; null when unset, so the stylesheet applies.</summary>
    public struct StyleLength
    {
        public float? value;

        public static implicit operator StyleLength(float value) => new StyleLength { value = value };
        public static implicit operator StyleLength(StyleKeyword keyword) => default;
    }

    public struct StyleFloat
    {
        public float? value;

        public static implicit operator StyleFloat(float value) => new StyleFloat { value = value };
        public static implicit operator StyleFloat(StyleKeyword keyword) => default;
    }

    public struct StyleEnum<T> where T : struct, Enum
    {
        public T? value;

        public static implicit operator StyleEnum<T>(T value) => new StyleEnum<T> { value = value };
        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => default;
    }

    public interface IStyle
    {
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleFloat flexShrink { get; set; }
    }

    public delegate void EventCallback<in T>(T evt);

    public abstract class EventBase
    {
        public object currentTarget { get; internal set; }
        internal bool isPropagationStopped;

        public void StopPropagation() => isPropagationStopped = true;
    }

    /// <summary>What the host fills in for a pointer event.</summary>
    public abstract class PointerEventBase : EventBase
    {
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public int button { get; set; }
    }

    public sealed class PointerDownEvent : PointerEventBase { }
    public sealed class PointerMoveEvent : PointerEventBase { }
    public sealed class PointerUpEvent : PointerEventBase { }
    public sealed class PointerCaptureOutEvent : EventBase { }

    public interface IPanel { }

    public interface IVisualElementScheduledItem
    {
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        void Pause();
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    /// <summary>A root element with a clock and the pointer captures; the host ticks it and sends it events.</summary>
    public sealed class Panel : IPanel
    {
        /// <summary>Every scheduled item; a tick runs those whose element is in the ticked panel.</summary>
        internal static readonly List<ScheduledItem> scheduled = new List<ScheduledItem>();
        private readonly Dictionary<int, VisualElement> captures = new Dictionary<int, VisualElement>();

        public Panel()
        {
            visualTree = new VisualElement { owner = this };
        }

        public VisualElement visualTree { get; }

        /// <summary>Advances the clock and runs each item that has come due.</summary>
        public void Tick(long elapsedMs)
        {
            foreach (ScheduledItem item in scheduled.Where(item => item.element.panel == this).ToList())
                item.Advance(elapsedMs);
        }

        /// <summary>Sends a pointer event to the capturing element, else to the topmost pickable one under it.</summary>
        public void SendEvent(PointerEventBase evt)
        {
            VisualElement target = captures.TryGetValue(evt.pointerId, out VisualElement holder)
                ? holder
                : Pick(visualTree, evt.position);
            target?.Dispatch(evt);
        }

        internal void Capture(int pointerId, VisualElement element) => captures[pointerId] = element;

        internal bool Release(int pointerId, VisualElement element) =>
            captures.TryGetValue(pointerId, out VisualElement holder) && holder == element && captures.Remove(pointerId);

        private static VisualElement Pick(VisualElement element, Vector2 point)
        {
            foreach (VisualElement child in element.Children().Reverse())
            {
                VisualElement hit = Pick(child, point);
                if (hit != null) return hit;
            }
            return element.pickingMode == PickingMode.Position && element.worldBound.Contains(point) ? element : null;
        }
    }

    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        internal readonly VisualElement element;
        private readonly Action action;
        private long remainingMs;
        private long intervalMs;

        internal ScheduledItem(VisualElement element, Action action)
        {
            this.element = element;
            this.action = action;
            Panel.scheduled.Add(this);
        }

        public void ExecuteLater(long delayMs) => remainingMs = delayMs;

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            this.intervalMs = intervalMs;
            return this;
        }

        public void Pause() => Panel.scheduled.Remove(this);

        internal void Advance(long elapsedMs)
        {
            remainingMs -= elapsedMs;
            if (remainingMs > 0) return;
            if (intervalMs > 0) remainingMs += intervalMs;
            else Pause();
            action();
        }
    }

    public class VisualElement : IVisualElementScheduler
    {
        private readonly List<VisualElement> children = new List<VisualElement>();
        private readonly HashSet<string> classes = new HashSet<string>();
        private readonly List<(Type type, Delegate callback, TrickleDown phase)> callbacks =
            new List<(Type, Delegate, TrickleDown)>();
        internal Panel owner;

        public string name { get; set; }
        public object userData { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style { get; } = new InlineStyle();
        /// <summary>The size the game's style sheet gives this element, used where no inline size is set.</summary>
        public Vector2 stylesheetSize { get; set; }
        public VisualElement parent { get; private set; }
        public int childCount => children.Count;
        public IVisualElementScheduler schedule => this;

        public IPanel panel
        {
            get
            {
                VisualElement root = this;
                while (root.parent != null) root = root.parent;
                return root.owner;
            }
        }

        /// <summary>Where the flow, or the absolute style, puts this element inside its parent.</summary>
        public Rect layout
        {
            get
            {
                Vector2 size = Size;
                if (parent == null || style.position.value == Position.Absolute)
                    return new Rect(style.left.value ?? 0, style.top.value ?? 0, size.x, size.y);
                float x = 0, y = 0, rowHeight = 0;
                foreach (VisualElement child in parent.children.Where(child => child.style.position.value != Position.Absolute))
                {
                    Vector2 childSize = child.Size;
                    if (x > 0 && x + childSize.x > parent.Size.x)
                    {
                        x = 0;
                        y += rowHeight;
                        rowHeight = 0;
                    }
                    if (child == this) break;
                    x += childSize.x;
                    rowHeight = Math.Max(rowHeight, childSize.y);
                }
                return new Rect(x, y, size.x, size.y);
            }
        }

        public Rect worldBound
        {
            get
            {
                Rect local = layout;
                Vector2 origin = parent == null ? default : parent.worldBound.position;
                return new Rect(origin.x + local.x, origin.y + local.y, local.width, local.height);
            }
        }

        private Vector2 Size => new Vector2(style.width.value ?? stylesheetSize.x, style.height.value ?? stylesheetSize.y);

        public void AddToClassList(string className) => classes.Add(className);
        internal bool HasClass(string className) => classes.Contains(className);

        public IEnumerable<VisualElement> Children() => children;
        public int IndexOf(VisualElement element) => children.IndexOf(element);
        public void Add(VisualElement child) => Insert(children.Count, child);

        public void Insert(int index, VisualElement child)
        {
            child.RemoveFromHierarchy();
            children.Insert(index, child);
            child.parent = this;
        }

        public void RemoveFromHierarchy()
        {
            parent?.children.Remove(this);
            parent = null;
        }

        public void BringToFront()
        {
            if (parent != null) parent.Insert(parent.childCount - 1, this);
        }

        public IVisualElementScheduledItem Execute(Action timerUpdateEvent) => new ScheduledItem(this, timerUpdateEvent);

        public void RegisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where T : EventBase
        {
            callbacks.Add((typeof(T), callback, useTrickleDown));
        }

        public void UnregisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where T : EventBase
        {
            callbacks.Remove((typeof(T), callback, useTrickleDown));
        }

        public void CapturePointer(int pointerId) => (panel as Panel)?.Capture(pointerId, this);

        /// <summary>Gives up the capture; the element that held it gets a capture-out event.</summary>
        public void ReleasePointer(int pointerId)
        {
            if ((panel as Panel)?.Release(pointerId, this) == true) Dispatch(new PointerCaptureOutEvent());
        }

        /// <summary>Runs the ancestors' trickle-down callbacks from the root, this element's own, then the ancestors' others upward.</summary>
        internal void Dispatch(EventBase evt)
        {
            List<VisualElement> ancestors = new List<VisualElement>();
            for (VisualElement element = parent; element != null; element = element.parent) ancestors.Insert(0, element);
            foreach (VisualElement ancestor in ancestors)
                if (!ancestor.Invoke(evt, TrickleDown.TrickleDown)) return;
            if (!Invoke(evt, null)) return;
            foreach (VisualElement ancestor in Enumerable.Reverse(ancestors))
                if (!ancestor.Invoke(evt, TrickleDown.NoTrickleDown)) return;
        }

        /// <summary>False once a callback stops the propagation.</summary>
        private bool Invoke(EventBase evt, TrickleDown? phase)
        {
            foreach (var entry in callbacks.Where(entry => entry.type == evt.GetType()
                && (phase == null || entry.phase == phase)).ToList())
            {
                evt.currentTarget = this;
                entry.callback.DynamicInvoke(evt);
            }
            return !evt.isPropagationStopped;
        }

        private sealed class InlineStyle : IStyle
        {
            public StyleLength left { get; set; }
            public StyleLength top { get; set; }
            public StyleLength width { get; set; }
            public StyleLength height { get; set; }
            public StyleEnum<Position> position { get; set; }
            public StyleFloat flexShrink { get; set; }
        }
    }

    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement element, string name = null, string className = null) =>
            element.Query(name, className).FirstOrDefault();

        /// <summary>The descendants, in tree order, that carry the name and the class where given.</summary>
        public static IEnumerable<VisualElement> Query(this VisualElement element, string name = null, string className = null)
        {
            foreach (VisualElement child in element.Children().ToList())
            {
                if ((name == null || child.name == name) && (className == null || child.HasClass(className)))
                    yield return child;
                foreach (VisualElement descendant in child.Query(name, className))
                    yield return descendant;
            }
        }
    }
}
