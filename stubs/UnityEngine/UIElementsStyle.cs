// Stand-in for Unity's UI Toolkit styling (UnityEngine.UIElements): inline style values, lengths, enums and Painter2D, stored as state.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum WhiteSpace { Normal, NoWrap }
    public enum PickingMode { Position, Ignore }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum SliderDirection { Horizontal, Vertical }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum FillRule { NonZero, OddEven }
    public enum LineCap { Butt, Round }
    public enum LineJoin { Miter, Bevel, Round }

    public struct Length
    {
        public float value;
        public LengthUnit unit;

        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);

        // Pixels against the size a percentage refers to.
        internal float Resolve(float reference) => unit == LengthUnit.Percent ? reference * value / 100f : value;
    }

    public struct Angle
    {
        public float value;

        public Angle(float degrees) { value = degrees; }

        public static Angle Degrees(float value) => new Angle(value);
    }

    public struct Scale
    {
        public Vector3 value;

        public Scale(Vector3 scale) { value = scale; }
    }

    public struct Translate
    {
        public Length x, y;
        public float z;

        public Translate(Length x, Length y) { this.x = x; this.y = y; z = 0f; }
    }

    public struct TransformOrigin
    {
        public Length x, y;
        public float z;

        public TransformOrigin(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    // Each StyleX holds a value or a keyword; Undefined means "not set inline".
    public struct StyleLength
    {
        public Length value;
        public StyleKeyword keyword;
        internal bool _set;

        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; _set = true; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; _set = false; }

        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
    }

    public struct StyleFloat
    {
        public float value;
        public StyleKeyword keyword;
        internal bool _set;

        /// <summary>
        /// Unlike Unity, this StyleFloat has no StyleKeyword constructor or conversion, so
        /// assigning a keyword such as StyleKeyword.Null to opacity or a border width does not
        /// compile against this stub.
        /// </summary>
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; _set = true; }

        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    public struct StyleColor
    {
        public Color value;
        public StyleKeyword keyword;

        /// <summary>
        /// Unlike Unity, this StyleColor has no StyleKeyword constructor or conversion, so only a
        /// Color can be assigned to color, backgroundColor or the border colors.
        /// </summary>
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }

        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    public struct StyleEnum<T> where T : struct, System.IConvertible
    {
        public T value;
        public StyleKeyword keyword;
        internal bool _set;

        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; _set = true; }

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
    }

    public struct Background
    {
        public Texture2D texture;

        /// <summary>
        /// This is internal here, while Unity's Background.FromTexture2D is public.
        /// </summary>
        internal static Background FromTexture2D(Texture2D t) => new Background { texture = t };
    }

    public struct StyleBackground
    {
        public Background value;
        public StyleKeyword keyword;

        public StyleBackground(Texture2D v) { value = Background.FromTexture2D(v); keyword = StyleKeyword.Undefined; }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }

        /// <summary>
        /// This stub converts to StyleBackground only from StyleKeyword; Unity also converts
        /// implicitly from a Background value.
        /// </summary>
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
    }

    public struct StyleScale
    {
        public Scale value;
        public StyleKeyword keyword;

        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
    }

    public struct StyleTranslate
    {
        public Translate value;
        public StyleKeyword keyword;

        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
    }

    public struct StyleTransformOrigin
    {
        public TransformOrigin value;
        public StyleKeyword keyword;

        public StyleTransformOrigin(TransformOrigin v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin(v);
    }

    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleTranslate translate { get; set; }
        StyleScale scale { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
    }

    // The element's inline style: plain storage, read back by resolvedStyle and the layout.
    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Visibility> visibility { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength right { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleFloat borderTopWidth { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleColor color { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleEnum<Wrap> flexWrap { get; set; }
        public StyleEnum<Align> alignSelf { get; set; }
        public StyleEnum<Align> alignItems { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleTranslate translate { get; set; }
        public StyleScale scale { get; set; }
        public StyleTransformOrigin transformOrigin { get; set; }
    }

    /// <summary>
    /// Unity's IResolvedStyle exposes many more computed properties, such as colors, margins and
    /// flex settings; this stub has only these five, so other resolved values cannot be read here.
    /// </summary>
    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float width { get; }
        float height { get; }
        float opacity { get; }
    }

    // Computed from the inline style; of the style sheets only a class's display: none is read.
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement _owner;

        public ResolvedStyle(VisualElement owner) { _owner = owner; }

        public DisplayStyle display => _owner.style.display._set ? _owner.style.display.value : _owner.HiddenBySheet() ? DisplayStyle.None : DisplayStyle.Flex;
        public float width => _owner.layout.width;
        public float height => _owner.layout.height;
        public float opacity => _owner.style.opacity._set ? _owner.style.opacity.value : 1f;

        // Visibility inherits: the nearest element that sets it decides.
        public Visibility visibility
        {
            get
            {
                for (var e = _owner; e != null; e = e.parent)
                    if (e.style.visibility._set) return e.style.visibility.value;
                return Visibility.Visible;
            }
        }
    }

    // Records the path calls a generateVisualContent callback makes; nothing is drawn.
    public class Painter2D
    {
        /// <summary>
        /// Unity's Painter2D has no such list; each call appends one string, so MoveTo(new
        /// Vector2(1, 2)) adds "MoveTo 1,2", and Arc with center (0,0), radius 5 and angles 0 and
        /// 90 adds "Arc 0,0 r5 0..90 Clockwise". The setters for lineWidth, the colors, lineCap and
        /// lineJoin record nothing.
        /// </summary>
        public readonly List<string> Calls = new List<string>();

        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public LineCap lineCap { get; set; }
        public LineJoin lineJoin { get; set; }

        public void BeginPath() => Calls.Add("BeginPath");
        public void ClosePath() => Calls.Add("ClosePath");
        public void MoveTo(Vector2 p) => Calls.Add($"MoveTo {p.x},{p.y}");
        public void LineTo(Vector2 p) => Calls.Add($"LineTo {p.x},{p.y}");
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise)
            => Calls.Add($"Arc {center.x},{center.y} r{radius} {startAngle.value}..{endAngle.value} {direction}");
        public void Stroke() => Calls.Add("Stroke");
        public void Fill(FillRule fillRule = FillRule.NonZero) => Calls.Add("Fill " + fillRule);
    }

    public class MeshGenerationContext
    {
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new Painter2D();

        internal MeshGenerationContext(VisualElement element) { visualElement = element; }
    }
}
