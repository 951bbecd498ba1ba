// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): element tree, classes, events, controls, UIDocument/panels, plus UiDriver for the start.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
        public CallbackEventHandler target { get; internal set; }
        public bool isPropagationStopped { get; private set; }

        public void StopPropagation() => isPropagationStopped = true;
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public bool shiftKey { get; internal set; }
        public bool ctrlKey { get; internal set; }
        public bool commandKey { get; internal set; }
        public int clickCount { get; internal set; }
        public Vector3 position { get; internal set; }
    }

    public class ClickEvent : PointerEventBase<ClickEvent> { }
    public class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { }
    public class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        /// <summary>
        /// A ChangeEvent here carries only the new value and has no previousValue. Unity's
        /// ChangeEvent also reports the value the field held before the change.
        /// </summary>
        public T newValue { get; internal set; }
    }

    public abstract class CallbackEventHandler
    {
        private sealed class Entry
        {
            public Type Type;
            public Delegate Original;
            public Action<EventBase> Invoke;
            public TrickleDown Phase;
        }

        private readonly List<Entry> _callbacks = new List<Entry>();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) return;
            // A callback registered twice for the same phase is heard once, as in Unity.
            foreach (var e in _callbacks)
                if (e.Type == typeof(TEventType) && e.Phase == useTrickleDown && e.Original.Equals(callback)) return;
            _callbacks.Add(new Entry { Type = typeof(TEventType), Original = callback, Invoke = evt => callback((TEventType)evt), Phase = useTrickleDown });
        }

        internal void InvokeCallbacks(EventBase evt, TrickleDown phase)
        {
            // Copied so a callback may (un)register others while it runs.
            foreach (var e in _callbacks.ToArray())
                if (e.Phase == phase && e.Type == evt.GetType()) e.Invoke(evt);
        }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        /// <summary>
        /// Blur does nothing in this stub; in Unity, Blur takes keyboard focus away from the
        /// element, and its focus and blur events follow.
        /// </summary>
        public virtual void Blur() { }
    }

    public struct VisualElementStyleSheetSet
    {
        private readonly List<StyleSheet> _sheets;

        internal VisualElementStyleSheetSet(List<StyleSheet> sheets) { _sheets = sheets; }

        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet != null && !_sheets.Contains(styleSheet)) _sheets.Add(styleSheet);
        }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
    }

    // One panel per PanelSettings; documents sharing the settings share its visual tree.
    internal sealed class Panel : IPanel
    {
        private static readonly Dictionary<PanelSettings, Panel> _panels = new Dictionary<PanelSettings, Panel>();

        public VisualElement visualTree { get; }

        private Panel() { visualTree = new VisualElement { name = "panel-root" }; visualTree._ownerPanel = this; }

        public static Panel For(PanelSettings settings)
        {
            if (!_panels.TryGetValue(settings, out var p)) _panels[settings] = p = new Panel();
            return p;
        }
    }

    public class VisualElement : Focusable
    {
        internal readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private readonly List<StyleSheet> _styleSheets = new List<StyleSheet>();
        private readonly InlineStyle _style = new InlineStyle();
        private ResolvedStyle _resolved;
        private bool _enabledSelf = true;
        internal Panel _ownerPanel;          // set on a panel's visualTree only
        internal bool _fillsParent;          // a UIDocument's root stretches over its panel
        internal bool _dirtyRepaint = true;  // every element paints once after creation

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public VisualElement parent { get; internal set; }

        public IStyle style => _style;
        public IResolvedStyle resolvedStyle => _resolved ??= new ResolvedStyle(this);
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(_styleSheets);
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        // Where Add/Insert/Clear/children go; a ScrollView routes them to its content.
        public virtual VisualElement contentContainer => this;

        public IPanel panel
        {
            get
            {
                var e = this;
                while (e.parent != null) e = e.parent;
                return e._ownerPanel;
            }
        }

        // ---- tree ----
        public void Add(VisualElement child) => Insert(contentContainer.childCountPhysical, child);

        public void Insert(int index, VisualElement child)
        {
            if (child == null) return;
            var host = contentContainer;
            if (child.parent == host && host._children.IndexOf(child) < index) index--;
            child.RemoveFromHierarchy();
            host._children.Insert(Mathf.Clamp(index, 0, host._children.Count), child);
            child.parent = host;
        }

        public void RemoveFromHierarchy()
        {
            if (parent == null) return;
            parent._children.Remove(this);
            parent = null;
        }

        public void Clear()
        {
            var host = contentContainer;
            foreach (var c in host._children) c.parent = null;
            host._children.Clear();
        }

        internal int childCountPhysical => _children.Count;
        internal IReadOnlyList<VisualElement> hierarchyChildren => _children;
        public int childCount => contentContainer._children.Count;
        public int IndexOf(VisualElement element) => contentContainer._children.IndexOf(element);
        public IEnumerable<VisualElement> Children() => contentContainer._children.ToArray();

        public void BringToFront()
        {
            if (parent == null) return;
            parent._children.Remove(this);
            parent._children.Add(this);
        }

        // ---- classes ----
        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !_classes.Contains(className)) _classes.Add(className);
        }

        public void RemoveFromClassList(string className) => _classes.Remove(className);
        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className); else RemoveFromClassList(className);
        }

        public bool ClassListContains(string className) => _classes.Contains(className);

        // Stand-in only: a class of this element is hidden by a style sheet on it or an ancestor.
        internal bool HiddenBySheet()
        {
            for (var e = this; e != null; e = e.parent)
                foreach (StyleSheet sheet in e._styleSheets)
                    if (_classes.Exists(sheet._noDisplay.Contains)) return true;
            return false;
        }

        // ---- enabled state ----
        public bool enabledInHierarchy => _enabledSelf && (parent == null || parent.enabledInHierarchy);
        public void SetEnabled(bool value) => _enabledSelf = value;

        // ---- geometry: from the inline style only (no flex layout pass is run) ----
        public Rect layout
        {
            get
            {
                // A panel's root here always covers the whole screen in screen pixels, and every
                // layout below it is measured from that size. Unity lays a runtime panel out in
                // panel pixels, which the PanelSettings scale mode can make differ from screen
                // pixels.
                if (_ownerPanel != null) return new Rect(0f, 0f, Screen.width, Screen.height);
                if (resolvedStyle.display == DisplayStyle.None) return new Rect(0f, 0f, 0f, 0f);
                var pr = parent != null ? parent.layout : new Rect(0f, 0f, 0f, 0f);
                float w = Extent(_style.width, _style.left, _style.right, pr.width);
                float h = Extent(_style.height, _style.top, _style.bottom, pr.height);
                float x = Offset(_style.left, _style.right, pr.width, w);
                float y = Offset(_style.top, _style.bottom, pr.height, h);
                return new Rect(x, y, w, h);
            }
        }

        public Rect worldBound
        {
            get
            {
                var l = layout;
                if (parent == null) return l;
                var pw = parent.worldBound;
                return new Rect(pw.x + l.x, pw.y + l.y, l.width, l.height);
            }
        }

        public Rect contentRect
        {
            get
            {
                var l = layout;
                float pl = Px(_style.paddingLeft, l.width), pt = Px(_style.paddingTop, l.height);
                float w = l.width - pl - Px(_style.paddingRight, l.width), h = l.height - pt - Px(_style.paddingBottom, l.height);
                return new Rect(pl, pt, Mathf.Max(0f, w), Mathf.Max(0f, h));
            }
        }

        private static float Px(StyleLength s, float reference) => s._set ? s.value.Resolve(reference) : 0f;

        // Explicit size, else stretched between both set edges (or over the parent for a document root), else 0.
        private float Extent(StyleLength size, StyleLength a, StyleLength b, float parentSize)
        {
            if (size._set) return size.value.Resolve(parentSize);
            bool stretched = _fillsParent || (a._set && b._set && _style.position._set && _style.position.value == Position.Absolute);
            return stretched ? Mathf.Max(0f, parentSize - Px(a, parentSize) - Px(b, parentSize)) : 0f;
        }

        private static float Offset(StyleLength near, StyleLength far, float parentSize, float size)
        {
            if (near._set) return near.value.Resolve(parentSize);
            if (far._set) return parentSize - far.value.Resolve(parentSize) - size;
            return 0f;
        }

        // ---- painting (recorded only) ----
        public void MarkDirtyRepaint() => _dirtyRepaint = true;

        internal void RepaintTree()
        {
            if (_dirtyRepaint && generateVisualContent != null)
            {
                _dirtyRepaint = false;
                generateVisualContent(new MeshGenerationContext(this));
            }
            foreach (var c in _children.ToArray()) c.RepaintTree();
        }

        // Stand-in only: shown when this and every ancestor are displayed, visible and not fully transparent.
        public bool IsShown()
        {
            if (resolvedStyle.visibility == Visibility.Hidden) return false;
            for (var e = this; e != null; e = e.parent)
                if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.opacity <= 0f) return false;
            return true;
        }

        // Stand-in only: what a click on this element does besides the ClickEvent (Button, Toggle).
        internal virtual bool Activate() => false;

        // Trickle down from the root, at the target, then bubble up; disabled elements hear nothing.
        internal static void Dispatch(EventBase evt, VisualElement target, bool propagate)
        {
            evt.target = target;
            var path = new List<VisualElement>();
            if (propagate) for (var p = target.parent; p != null; p = p.parent) path.Add(p);
            for (int i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--)
                if (path[i].enabledInHierarchy) path[i].InvokeCallbacks(evt, TrickleDown.TrickleDown);
            if (!evt.isPropagationStopped && target.enabledInHierarchy)
            {
                target.InvokeCallbacks(evt, TrickleDown.TrickleDown);
                target.InvokeCallbacks(evt, TrickleDown.NoTrickleDown);
            }
            for (int i = 0; i < path.Count && !evt.isPropagationStopped; i++)
                if (path[i].enabledInHierarchy) path[i].InvokeCallbacks(evt, TrickleDown.NoTrickleDown);
        }
    }

    public class UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement _root;
        private readonly string _name;
        private readonly string _className;

        internal UQueryBuilder(VisualElement root, string name, string className) { _root = root; _name = name; _className = className; }

        public List<T> ToList()
        {
            var list = new List<T>();
            Collect(_root, list);
            return list;
        }

        // Depth-first in tree order, the root included.
        private void Collect(VisualElement e, List<T> into)
        {
            if (e is T t && (_name == null || e.name == _name) && (_className == null || e.ClassListContains(_className))) into.Add(t);
            foreach (var c in e.hierarchyChildren) Collect(c, into);
        }
    }

    public static class UQueryExtensions
    {
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => new UQueryBuilder<T>(e, name, className);
    }

    // ---- controls ----
    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;

        public Button(Action clickEvent) { clicked += clickEvent; }

        internal override bool Activate()
        {
            clicked?.Invoke();
            return true;
        }
    }

    public interface INotifyValueChanged<T>
    {
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType _value;

        // A change raises ChangeEvent once the field sits in a panel, as Unity does.
        public virtual TValueType value
        {
            get => _value;
            set
            {
                var v = Coerce(value);
                if (EqualityComparer<TValueType>.Default.Equals(_value, v)) return;
                _value = v;
                if (panel != null) Dispatch(new ChangeEvent<TValueType> { newValue = v }, this, true);
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => _value = Coerce(newValue);

        internal virtual TValueType Coerce(TValueType v) => v;
    }

    public class Toggle : BaseField<bool>
    {
        public string text { get; set; }

        public Toggle() { }

        internal override bool Activate()
        {
            value = !value;
            return true;
        }
    }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        public int maxLength { get; set; } = -1;
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
    }

    public class TextField : TextInputBaseField<string>
    {
        public bool multiline { get; set; }

        public TextField() { SetValueWithoutNotify(""); }

        internal override string Coerce(string v)
        {
            v ??= "";
            return maxLength >= 0 && v.Length > maxLength ? v.Substring(0, maxLength) : v;
        }
    }

    public class Slider : BaseField<float>
    {
        public float lowValue { get; set; }
        public float highValue { get; set; }
        public SliderDirection direction { get; set; }

        /// <summary>
        /// The pageSize argument is ignored here. In Unity it sets how far the value jumps when the
        /// slider's track is clicked away from the dragger.
        /// </summary>
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
        {
            lowValue = start;
            highValue = end;
            this.direction = direction;
            SetValueWithoutNotify(start);
        }

        internal override float Coerce(float v) => lowValue <= highValue ? Mathf.Clamp(v, lowValue, highValue) : Mathf.Clamp(v, highValue, lowValue);
    }

    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content = new VisualElement { name = "unity-content-container" };

        public ScrollViewMode mode { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public override VisualElement contentContainer => _content;

        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            _children.Add(_content);
            _content.parent = this;
        }
    }

    // ---- assets and documents ----
    public class StyleSheet : ScriptableObject
    {
        // Stand-in only: the classes whose rule sets display: none (the one rule of a sheet that is read).
        internal readonly HashSet<string> _noDisplay = new HashSet<string>();
    }
    public class PanelSettings : ScriptableObject { }

    public class UIDocument : MonoBehaviour
    {
        internal static readonly List<UIDocument> _live = new List<UIDocument>();

        private PanelSettings _panelSettings;
        private float _sortingOrder;
        private VisualElement _root;
        private bool _on;

        public PanelSettings panelSettings
        {
            get => _panelSettings;
            set { _panelSettings = value; Attach(); }
        }

        public float sortingOrder
        {
            get => _sortingOrder;
            set { _sortingOrder = value; Attach(); }
        }

        public VisualElement rootVisualElement
        {
            get
            {
                if (_root == null)
                {
                    _root = new VisualElement { name = name + "-container", _fillsParent = true };
                    Attach();
                }
                return _root;
            }
        }

        private void OnEnable()
        {
            _on = true;
            if (!_live.Contains(this)) _live.Add(this);
            Attach();
        }

        private void OnDisable()
        {
            _on = false;
            _live.Remove(this);
            _root?.RemoveFromHierarchy();
        }

        private void OnDestroy() => OnDisable();

        // The root sits in its panel's tree, ordered by sortingOrder (later = drawn on top).
        private void Attach()
        {
            if (_root == null) return;
            _root.RemoveFromHierarchy();
            if (!_on || _panelSettings == null) return;
            var tree = Panel.For(_panelSettings).visualTree;
            int at = 0;
            foreach (var other in _live)
                if (other != this && other._root != null && other._root.parent == tree && other._sortingOrder <= _sortingOrder) at++;
            tree.Insert(at, _root);
        }

        // Painting happens once per frame after the scripts' updates.
        private void LateUpdate() => _root?.RepaintTree();
    }

    public static class RuntimePanelUtils
    {
        // Screen pixels have y up from the bottom; panel pixels have y down from the top.
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
            => new Vector2(screenPosition.x, Screen.height - screenPosition.y);

        /// <summary>
        /// The panel argument plays no part here. The world point goes through the camera to screen
        /// pixels, and only the y axis is flipped; any scaling of the panel is left out. Unity
        /// converts into the given panel's own coordinates, so a scaled panel gives other numbers
        /// there.
        /// </summary>
        public static Vector2 CameraTransformWorldToPanel(IPanel panel, Vector3 worldPosition, Camera camera)
        {
            Vector3 s = camera.WorldToScreenPoint(worldPosition);
            return ScreenToPanel(panel, new Vector2(s.x, s.y));
        }
    }

    // Stand-in only: how the start program clicks, hovers, types and lists documents.
    public static class UiDriver
    {
        private static readonly List<VisualElement> _hovered = new List<VisualElement>();

        // Live (enabled) documents, bottom-most first.
        public static IEnumerable<UIDocument> Documents
        {
            get
            {
                var list = new List<UIDocument>(UIDocument._live);
                list.Sort((a, b) => a.sortingOrder.CompareTo(b.sortingOrder));
                return list;
            }
        }

        // Moves the pointer onto e (null = off every element): leave events for what it left, enter events for what it entered.
        public static void Hover(VisualElement e)
        {
            var now = new List<VisualElement>();
            for (var p = e; p != null; p = p.parent) now.Add(p);
            foreach (var old in _hovered.ToArray())
                if (!now.Contains(old)) VisualElement.Dispatch(Pointer<PointerLeaveEvent>(old, false, false, 0), old, false);
            for (int i = now.Count - 1; i >= 0; i--)
                if (!_hovered.Contains(now[i])) VisualElement.Dispatch(Pointer<PointerEnterEvent>(now[i], false, false, 0), now[i], false);
            _hovered.Clear();
            _hovered.AddRange(now);
        }

        // A click lands on the nearest pickable element; the nearest Button/Toggle above it acts; then ClickEvent runs.
        public static void Click(VisualElement e, bool shift = false, bool ctrl = false, int clickCount = 1)
        {
            var t = e;
            while (t != null && t.pickingMode == PickingMode.Ignore) t = t.parent;
            if (t == null) return;
            Hover(t);
            var kb = UnityEngine.InputSystem.Keyboard.current;
            shift |= kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
            ctrl |= kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed;
            for (var p = t; p != null; p = p.parent)
            {
                if (!p.enabledInHierarchy) break;
                if (p.Activate()) break;
            }
            VisualElement.Dispatch(Pointer<ClickEvent>(t, shift, ctrl, clickCount), t, true);
        }

        // Typing replaces the field's text, as select-all then typing would; a disabled field refuses.
        public static void Type(TextField field, string text)
        {
            if (field != null && field.enabledInHierarchy) field.value = text;
        }

        private static T Pointer<T>(VisualElement at, bool shift, bool ctrl, int clicks) where T : PointerEventBase<T>, new()
        {
            var r = at.worldBound;
            return new T { shiftKey = shift, ctrlKey = ctrl, commandKey = false, clickCount = clicks, position = new Vector3(r.center.x, r.center.y, 0f) };
        }
    }
}
