using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Forms = System.Windows.Forms;

namespace EpicPen;

/// <summary>
/// Transparent, topmost layer over the whole virtual screen that holds every annotation. The
/// toolbar and the hotkeys only call its methods; it raises ToolStateChanged so the toolbar can
/// show the new state.
/// </summary>
public sealed class OverlayWindow : Window
{
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    /// <summary>
    /// A fully transparent pixel of a layered window lets clicks through, so the drawing tools
    /// need a background that is almost, but not quite, transparent.
    /// </summary>
    private static readonly Brush CatchBrush = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
    private readonly Canvas whiteboard = new();
    private readonly InkCanvas ink = new() { Background = Brushes.Transparent };
    /// <summary>
    /// Strokes, shapes and text annotations in the order they were made, for Undo. Entries the
    /// eraser has already removed stay here and are skipped.
    /// </summary>
    private readonly List<object> history = [];
    private readonly HashSet<int> whiteboardScreens = [];
    private TextBox? editing;
    private Stroke? shape;
    private Point shapeStart;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);

    public OverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        // The whiteboard comes first, so it lies behind the ink.
        var root = new Grid();
        root.Children.Add(whiteboard);
        root.Children.Add(ink);
        Content = root;

        ink.StrokeCollected += (_, e) => history.Add(e.Stroke);
        ink.PreviewMouseLeftButtonDown += OnMouseDown;
        ink.PreviewMouseMove += (_, e) =>
        {
            if (shape is not null)
            {
                shape.StylusPoints = ShapePoints(shapeStart, e.GetPosition(ink));
            }
        };
        // Ends a shape both on release and when the capture is taken away, so every shape drawn
        // reaches the history.
        ink.PreviewMouseLeftButtonUp += (_, _) => EndShape();
        ink.LostMouseCapture += (_, _) => EndShape();
        PreviewKeyDown += (_, e) => HandleAnnotationKey(e);
        // The handle, and with it the click-through style, exists only from SourceInitialized on.
        SourceInitialized += (_, _) => ApplyTool();
    }

    public event Action? ToolStateChanged;

    public DrawTool Tool { get; private set; } = DrawTool.Mouse;

    public Color PenColor { get; private set; } = Colors.Red;

    public double Thickness { get; private set; } = 4;

    public bool WhiteboardVisible => whiteboardScreens.Count > 0;

    /// <summary>
    /// Sets or clears WS_EX_TRANSPARENT, which sends every click to the window beneath. The
    /// highlight window uses it too.
    /// </summary>
    internal static void SetClickThrough(Window window, bool on)
    {
        var handle = new WindowInteropHelper(window).Handle;
        var style = GetWindowLong(handle, GwlExStyle);
        SetWindowLong(handle, GwlExStyle, on ? style | WsExTransparent : style & ~WsExTransparent);
    }

    public void SetTool(DrawTool tool)
    {
        CommitText();
        Tool = tool;
        ApplyTool();
    }

    public void SetColor(Color color)
    {
        PenColor = color;
        ApplyTool();
    }

    public void SetThickness(double thickness)
    {
        Thickness = thickness;
        ApplyTool();
    }

    /// <summary>
    /// Removes the most recent annotation still on screen.
    /// </summary>
    public void Undo()
    {
        CommitText();
        for (var index = history.Count - 1; index >= 0; index--)
        {
            var item = history[index];
            history.RemoveAt(index);
            if (item is Stroke stroke && ink.Strokes.Remove(stroke))
            {
                return;
            }
            if (item is UIElement note && ink.Children.Contains(note))
            {
                ink.Children.Remove(note);
                return;
            }
        }
    }

    public void Clear()
    {
        // Cleared first, so the text box losing focus as it is removed commits nothing.
        editing = null;
        ink.Strokes.Clear();
        ink.Children.Clear();
        history.Clear();
    }

    /// <summary>
    /// Every monitor, unless every monitor already shows the whiteboard; then none.
    /// </summary>
    public void ToggleWhiteboard()
    {
        var count = Forms.Screen.AllScreens.Length;
        SetWhiteboardScreens(whiteboardScreens.Count == count ? [] : Enumerable.Range(0, count));
    }

    /// <summary>
    /// Shows the whiteboard on exactly the given monitors, indexes into Screen.AllScreens.
    /// Screen bounds are device pixels from the virtual screen's origin, which is this window's
    /// top left, so they are divided by the window's DPI scale.
    /// </summary>
    public void SetWhiteboardScreens(IEnumerable<int> screens)
    {
        whiteboardScreens.Clear();
        whiteboardScreens.UnionWith(screens);
        whiteboard.Children.Clear();
        var all = Forms.Screen.AllScreens;
        var origin = Forms.SystemInformation.VirtualScreen;
        var dpi = VisualTreeHelper.GetDpi(this);
        foreach (var index in whiteboardScreens)
        {
            var bounds = all[index].Bounds;
            var sheet = new Rectangle
            {
                Fill = Brushes.White,
                Width = bounds.Width / dpi.DpiScaleX,
                Height = bounds.Height / dpi.DpiScaleY
            };
            Canvas.SetLeft(sheet, (bounds.Left - origin.Left) / dpi.DpiScaleX);
            Canvas.SetTop(sheet, (bounds.Top - origin.Top) / dpi.DpiScaleY);
            whiteboard.Children.Add(sheet);
        }
        ToolStateChanged?.Invoke();
    }

    /// <summary>
    /// Esc selects Mouse and T selects Text. While a text box is being typed into, letters belong
    /// to the text, so only Esc acts.
    /// </summary>
    public void HandleAnnotationKey(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            SetTool(DrawTool.Mouse);
            e.Handled = true;
        }
        else if (e.Key == Key.T && editing is null)
        {
            SetTool(DrawTool.Text);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Brings the ink canvas, the mouse handling and the click-through style in line with the
    /// current tool, colour and thickness, then tells the toolbar.
    /// </summary>
    private void ApplyTool()
    {
        ink.EditingMode = Tool switch
        {
            DrawTool.Pen or DrawTool.Highlighter => InkCanvasEditingMode.Ink,
            DrawTool.Eraser => InkCanvasEditingMode.EraseByStroke,
            _ => InkCanvasEditingMode.None
        };
        var highlighter = Tool == DrawTool.Highlighter;
        ink.DefaultDrawingAttributes = new DrawingAttributes
        {
            Color = PenColor,
            Width = highlighter ? Thickness * 4 : Thickness,
            Height = highlighter ? Thickness * 4 : Thickness,
            IsHighlighter = highlighter
        };
        ink.Background = Tool == DrawTool.Mouse ? Brushes.Transparent : CatchBrush;
        SetClickThrough(this, Tool == DrawTool.Mouse);
        ToolStateChanged?.Invoke();
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        var point = e.GetPosition(ink);
        if (Tool == DrawTool.Eraser)
        {
            // The ink canvas erases only strokes, so a click on a text annotation removes it here.
            var note = ink.Children.OfType<TextBox>().LastOrDefault(x =>
                new Rect(InkCanvas.GetLeft(x), InkCanvas.GetTop(x), x.ActualWidth, x.ActualHeight).Contains(point));
            if (note is not null)
            {
                ink.Children.Remove(note);
                e.Handled = true;
            }
        }
        else if (Tool == DrawTool.Text && editing?.IsMouseOver != true)
        {
            CommitText();
            PlaceText(point);
            e.Handled = true;
        }
        else if (Tool is DrawTool.Line or DrawTool.Rectangle or DrawTool.Ellipse)
        {
            shapeStart = point;
            shape = new Stroke(ShapePoints(point, point), ink.DefaultDrawingAttributes.Clone());
            ink.Strokes.Add(shape);
            ink.CaptureMouse();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Releases the capture only while a shape is drawn, as the ink canvas holds its own capture
    /// while it collects a stroke.
    /// </summary>
    private void EndShape()
    {
        if (shape is null)
        {
            return;
        }
        history.Add(shape);
        shape = null;
        ink.ReleaseMouseCapture();
    }

    /// <summary>
    /// The outline of the current shape tool between the press and the current point, as stylus
    /// points, so a shape is erased and undone like any stroke.
    /// </summary>
    private StylusPointCollection ShapePoints(Point start, Point end)
    {
        var center = new Point((start.X + end.X) / 2, (start.Y + end.Y) / 2);
        var points = Tool switch
        {
            DrawTool.Line => [start, end],
            DrawTool.Rectangle => [start, new Point(end.X, start.Y), end, new Point(start.X, end.Y), start],
            _ => Enumerable.Range(0, 73).Select(x => x * Math.PI / 36).Select(x => new Point(
                center.X + (end.X - start.X) / 2 * Math.Cos(x), center.Y + (end.Y - start.Y) / 2 * Math.Sin(x))).ToArray()
        };
        return new StylusPointCollection(points);
    }

    /// <summary>
    /// The box itself becomes the annotation when it is committed, so the text stays exactly
    /// where it was typed.
    /// </summary>
    private void PlaceText(Point point)
    {
        var box = new TextBox
        {
            Foreground = new SolidColorBrush(PenColor),
            FontSize = 14 + Thickness * 2,
            Background = Brushes.Transparent,
            BorderBrush = new SolidColorBrush(PenColor),
            BorderThickness = new Thickness(1),
            AcceptsReturn = true,
            MinWidth = 40
        };
        InkCanvas.SetLeft(box, point.X);
        InkCanvas.SetTop(box, point.Y);
        box.Loaded += (_, _) => box.Focus();
        box.LostKeyboardFocus += (_, _) => CommitText();
        ink.Children.Add(box);
        editing = box;
    }

    /// <summary>
    /// Ends typing: an empty box is dropped, any other stays as a read-only text annotation
    /// that takes no clicks.
    /// </summary>
    private void CommitText()
    {
        if (editing is null)
        {
            return;
        }
        // Cleared before the box is changed, as removing it raises LostKeyboardFocus again.
        var box = editing;
        editing = null;
        if (box.Text.Length == 0)
        {
            ink.Children.Remove(box);
            return;
        }
        box.IsReadOnly = true;
        box.Focusable = false;
        box.IsHitTestVisible = false;
        box.BorderBrush = Brushes.Transparent;
        history.Add(box);
    }
}
