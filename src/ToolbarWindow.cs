/*
 * Builds a narrow, borderless, always-on-top toolbar near the right edge of the work area whose
 * buttons forward tool, color, thickness, undo, clear and whiteboard commands to the overlay. The
 * overlay's ToolStateChanged event drives Refresh, which repaints the active tool, color, size and
 * whiteboard buttons from the overlay's current state. The shortcut manager is created only once
 * the window has a native handle. Closing the toolbar disposes the shortcuts and closes the
 * mouse-highlight window and the overlay.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace EpicPen;

public sealed class ToolbarWindow : Window
{
    private static readonly Brush NormalBrush = new SolidColorBrush(Color.FromRgb(52, 58, 74));
    private static readonly Brush ActiveBrush = new SolidColorBrush(Color.FromRgb(37, 99, 235));
    private static readonly Brush LabelBrush = new SolidColorBrush(Color.FromRgb(160, 168, 186));
    private readonly OverlayWindow overlay;
    private ShortcutManager? shortcuts;
    private readonly MouseHighlightWindow mouseHighlight;
    private Button? whiteboardButton;
    private readonly StackPanel panel = new() { Margin = new Thickness(3) };
    /// <summary>
    /// Kept by tool so Refresh can highlight the button matching overlay.Tool.
    /// </summary>
    private readonly Dictionary<DrawTool, Button> toolButtons = [];
    /// <summary>
    /// Each swatch is paired with its color so Refresh can ring the one equal to overlay.PenColor.
    /// </summary>
    private readonly List<(Button Button, Color Color)> colorButtons = [];
    private readonly List<(Button Button, double Size)> sizeButtons = [];

    public ToolbarWindow(OverlayWindow target)
    {
        mouseHighlight = new MouseHighlightWindow();
        overlay = target;
        Title = "Epic Pen";
        Width = 52;
        SizeToContent = SizeToContent.Height;
        // The 52-wide window sits 12 pixels in from the work area's right edge.
        Left = SystemParameters.WorkArea.Right - 64;
        Top = SystemParameters.WorkArea.Top + 80;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        Background = new SolidColorBrush(Color.FromRgb(30, 35, 48));
        Content = panel;

        // Each path string is WPF path geometry, stretched uniformly to 21×21 by MakeIconButton,
        // so its coordinate scale does not matter.
        AddTool("마우스 (Esc)", DrawTool.Mouse, "M 3,2 L 3,20 8,15 12,23 15,21 11,13 19,13 Z");
        AddTool("펜", DrawTool.Pen, "M 4,19 L 5,15 17,3 21,7 9,19 Z M 15,5 L 19,9");
        AddTool("형광펜", DrawTool.Highlighter, "M 4,17 L 15,6 19,10 8,21 Z M 13,4 L 16,1 22,7 19,10 M 3,23 L 14,23");
        AddTool("지우개", DrawTool.Eraser, "M 3,15 L 13,4 22,13 13,22 8,22 Z M 9,21 L 17,12");
        AddTool("직선", DrawTool.Line, "M 3,21 L 21,3");
        AddTool("사각형", DrawTool.Rectangle, "M 4,4 L 20,4 20,20 4,20 Z");
        AddTool("원", DrawTool.Ellipse, "M 12,3 A 9,9 0 1 1 11.99,3 Z");
        AddTool("텍스트 (T)", DrawTool.Text, "M 4,4 L 20,4 M 12,4 L 12,20");

        var colors = new WrapPanel();
        var colorItems = new[] { ("빨강", Colors.Red), ("파랑", Colors.DodgerBlue), ("노랑", Colors.Gold), ("초록", Colors.LimeGreen), ("검정", Colors.Black), ("흰색", Colors.White) };
        foreach (var (colorLabel, color) in colorItems)
        {
            var swatch = MakeButton("", () => overlay.SetColor(color));
            swatch.ToolTip = colorLabel;
            AutomationProperties.SetName(swatch, colorLabel);
            swatch.Width = 19;
            swatch.Height = 19;
            swatch.Margin = new Thickness(1);
            swatch.Background = new SolidColorBrush(color);
            // A thick border that stays transparent until Refresh colors it marks the selected
            // swatch.
            swatch.BorderThickness = new Thickness(3);
            colors.Children.Add(swatch);
            colorButtons.Add((swatch, color));
        }
        panel.Children.Add(colors);

        var sizes = new WrapPanel();
        var sizeItems = new[] { ("가늘게", 2d), ("보통", 4d), ("굵게", 9d) };
        foreach (var (sizeLabel, size) in sizeItems)
        {
            // The label passed here is replaced by a dot icon; it remains as tooltip and
            // automation name.
            var button = MakeButton(sizeLabel, () => overlay.SetThickness(size));
            button.Content = MakeSizeIcon(size);
            button.ToolTip = sizeLabel;
            AutomationProperties.SetName(button, sizeLabel);
            button.Width = 36;
            button.Height = 25;
            button.Margin = new Thickness(2);
            sizes.Children.Add(button);
            sizeButtons.Add((button, size));
        }
        panel.Children.Add(sizes);

        panel.Children.Add(MakeIconButton("되돌리기", "M 9,5 L 3,11 9,17 M 3,11 L 15,11 C 23,11 23,21 16,21", overlay.Undo));
        panel.Children.Add(MakeIconButton("전체 지우기", "M 5,7 L 19,7 M 9,7 L 9,4 15,4 15,7 M 7,9 L 8,21 16,21 17,9 M 11,11 L 11,18 M 14,11 L 14,18", overlay.Clear));
        // Stored because Refresh recolors it and the monitor menu is placed against it.
        whiteboardButton = MakeIconButton("흰 배경 모니터 선택", "M 3,4 L 21,4 21,20 3,20 Z M 7,9 L 17,9 M 7,13 L 15,13", ShowWhiteboardMenu);
        panel.Children.Add(whiteboardButton);
        panel.Children.Add(MakeIconButton("마우스 강조 설정", "M 12,3 A 9,9 0 1 1 11.99,3 Z M 12,7 L 12,17 M 7,12 L 17,12", () => mouseHighlight.ShowSettings(this)));
        // shortcuts stays null until SourceInitialized, so a click before then does nothing.
        panel.Children.Add(MakeIconButton("단축키 설정", "M 4,7 L 20,7 20,18 4,18 Z M 7,11 L 9,11 M 11,11 L 13,11 M 15,11 L 17,11 M 8,15 L 16,15", () => shortcuts?.ShowSettings(this)));
        panel.Children.Add(MakeIconButton("종료", "M 5,5 L 19,19 M 19,5 L 5,19", Close));

        // The native handle exists only once the source is initialized, and ShortcutManager reads
        // it in its constructor.
        SourceInitialized += (_, _) => shortcuts = new ShortcutManager(this, overlay);
        // Key events reach the overlay even while this toolbar has focus.
        PreviewKeyDown += (_, e) => overlay.HandleAnnotationKey(e);
        Closed += (_, _) => shortcuts?.Dispose();
        Closed += (_, _) => mouseHighlight.Close();
        overlay.ToolStateChanged += Refresh;
        // Paints the initial selection before any state change arrives.
        Refresh();
        Closed += (_, _) => overlay.Close();
    }

    private void ShowWhiteboardMenu()
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        // With one monitor there is nothing to choose, so the whiteboard is toggled directly.
        if (screens.Length == 1)
        {
            overlay.ToggleWhiteboard();
            return;
        }

        var menu = new ContextMenu();
        for (var index = 0; index < screens.Length; index++)
        {
            // Copies the loop counter so each menu item's handler keeps its own monitor index
            // instead of the final one.
            var screenIndex = index;
            var item = new MenuItem { Header = $"모니터 {index + 1}{(screens[index].Primary ? " (주 화면)" : "")}" };
            item.Click += (_, _) => overlay.SetWhiteboardScreens([screenIndex]);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var all = new MenuItem { Header = "전체 모니터" };
        // This item toggles the whiteboard on all screens, while the last item passes an empty
        // list to turn it off.
        all.Click += (_, _) => overlay.ToggleWhiteboard();
        menu.Items.Add(all);
        var off = new MenuItem { Header = "흰 배경 끄기" };
        off.Click += (_, _) => overlay.SetWhiteboardScreens([]);
        menu.Items.Add(off);
        menu.PlacementTarget = whiteboardButton;
        menu.IsOpen = true;
    }

    private void AddTool(string label, DrawTool tool, string path)
    {
        var button = MakeIconButton(label, path, () => overlay.SetTool(tool));
        toolButtons[tool] = button;
        panel.Children.Add(button);
    }
    /// <summary>
    /// Buttons get only a stroked icon; the label serves as tooltip and accessible name.
    /// </summary>
    private static Button MakeIconButton(string label, string path, System.Action action)
    {
        var button = MakeButton("", action);
        button.Content = new Path { Data = Geometry.Parse(path), Stroke = Brushes.White, StrokeThickness = 2,
            StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Stretch = Stretch.Uniform, Width = 21, Height = 21 };
        button.Height = 34;
        button.ToolTip = label;
        AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>
    /// The dot's diameter is the thickness plus 4, so 9 gives a 13-pixel dot.
    /// </summary>
    private static UIElement MakeSizeIcon(double size) => new Ellipse
    {
        Width = size + 4, Height = size + 4, Fill = Brushes.White
    };

    private void AddLabel(string text) => panel.Children.Add(new TextBlock
    {
        Text = text,
        Foreground = LabelBrush,
        FontSize = 11,
        Margin = new Thickness(2, 8, 0, 2)
    });

    private static Button MakeButton(string label, System.Action action)
    {
        var button = new Button
        {
            Content = label,
            Height = 30,
            Margin = new Thickness(0, 1, 0, 1),
            Foreground = Brushes.White,
            Background = NormalBrush,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Focusable = false,
            Template = FlatTemplate()
        };
        button.Click += (_, _) => action();
        // The flat template has no hover triggers, so hover feedback is done by dimming opacity.
        button.MouseEnter += (_, _) => button.Opacity = .85;
        button.MouseLeave += (_, _) => button.Opacity = 1;
        return button;
    }

    /// <summary>
    /// Replaces the default button chrome with a rounded border whose background, border brush and
    /// thickness are bound to the button, so setting those properties on the button repaints it.
    /// Each call builds a new template.
    /// </summary>
    private static ControlTemplate FlatTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        border.SetBinding(Border.BackgroundProperty, FromParent(Control.BackgroundProperty));
        border.SetBinding(Border.BorderBrushProperty, FromParent(Control.BorderBrushProperty));
        border.SetBinding(Border.BorderThicknessProperty, FromParent(Control.BorderThicknessProperty));

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);

        return new ControlTemplate(typeof(Button)) { VisualTree = border };
    }

    /// <summary>
    /// Binds by property name to the button that owns the template.
    /// </summary>
    private static Binding FromParent(DependencyProperty property) => new(property.Name)
    {
        RelativeSource = RelativeSource.TemplatedParent
    };

    private void Refresh()
    {
        if (whiteboardButton is not null)
        {
            whiteboardButton.Background = overlay.WhiteboardVisible ? ActiveBrush : NormalBrush;
        }
        foreach (var (tool, button) in toolButtons)
        {
            button.Background = tool == overlay.Tool ? ActiveBrush : NormalBrush;
        }
        foreach (var (button, color) in colorButtons)
        {
            button.BorderBrush = color == overlay.PenColor ? ActiveBrush : Brushes.Transparent;
        }
        foreach (var (button, size) in sizeButtons)
        {
            // Thickness is a double, so a tolerance is used: overlay thickness 4.0 lights only the
            // 4 button.
            button.Background = Math.Abs(size - overlay.Thickness) < .1 ? ActiveBrush : NormalBrush;
        }
    }
}
