using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace EpicPen;

/// <summary>
/// A translucent circle that follows the mouse pointer over every monitor. It takes neither
/// clicks nor focus, and it is off until switched on in its settings, which last while the
/// program runs.
/// </summary>
public sealed class MouseHighlightWindow : Window
{
    private static readonly nint TopmostHandle = -1;
    /// <summary>
    /// SWP_NOSIZE (0x1) | SWP_NOMOVE (0x2) | SWP_NOACTIVATE (0x10).
    /// </summary>
    private const uint KeepPlace = 0x0001 | 0x0002 | 0x0010;
    private static readonly (string Name, Color Color)[] ColorChoices =
        [("노랑", Colors.Gold), ("빨강", Colors.Red), ("파랑", Colors.DodgerBlue), ("초록", Colors.LimeGreen)];
    private static readonly double[] SizeChoices = [40, 60, 90];
    private readonly Ellipse circle = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(15) };
    private bool on;
    private int colorIndex;
    private int sizeIndex = 1;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);

    public MouseHighlightWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Content = circle;
        timer.Tick += (_, _) => Follow();
        SourceInitialized += (_, _) => OverlayWindow.SetClickThrough(this, true);
        Closed += (_, _) => timer.Stop();
    }

    public void ShowSettings(Window parent)
    {
        var dialog = new Window
        {
            Title = "마우스 강조 설정",
            Owner = parent,
            Width = 300,
            Height = 230,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize
        };
        var panel = new StackPanel { Margin = new Thickness(18) };
        var enabled = new CheckBox { Content = "마우스 강조 켜기", IsChecked = on, Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(enabled);
        var colorBox = AddChoice(panel, "색상", ColorChoices.Select(x => x.Name), colorIndex);
        var sizeBox = AddChoice(panel, "크기", SizeChoices.Select(x => $"{x} 픽셀"), sizeIndex);
        var save = new Button { Content = "저장", Height = 32, Margin = new Thickness(0, 12, 0, 0) };
        save.Click += (_, _) =>
        {
            Apply(enabled.IsChecked == true, colorBox.SelectedIndex, sizeBox.SelectedIndex);
            dialog.Close();
        };
        panel.Children.Add(save);
        dialog.Content = panel;
        dialog.ShowDialog();
    }

    private static ComboBox AddChoice(StackPanel panel, string label, IEnumerable<string> items, int selected)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
        row.Children.Add(new TextBlock { Text = label, Width = 115, VerticalAlignment = VerticalAlignment.Center });
        var box = new ComboBox { Width = 130, ItemsSource = items.ToArray(), SelectedIndex = selected };
        row.Children.Add(box);
        panel.Children.Add(row);
        return box;
    }

    /// <summary>
    /// The window shows itself only while the highlight is on, and the timer moves it only then.
    /// </summary>
    private void Apply(bool enable, int color, int size)
    {
        on = enable;
        colorIndex = color;
        sizeIndex = size;
        var chosen = ColorChoices[color].Color;
        circle.Fill = new SolidColorBrush(Color.FromArgb(110, chosen.R, chosen.G, chosen.B));
        circle.Width = SizeChoices[size];
        circle.Height = SizeChoices[size];
        if (on)
        {
            Follow();
            Show();
            timer.Start();
        }
        else
        {
            timer.Stop();
            Hide();
        }
    }

    /// <summary>
    /// The cursor position is in device pixels, so it is divided by the DPI scale before the
    /// circle is centred on it. Raising the window to the top on every move keeps it above the
    /// overlay and the toolbar, which come forward whenever they are clicked.
    /// </summary>
    private void Follow()
    {
        var cursor = System.Windows.Forms.Cursor.Position;
        var dpi = VisualTreeHelper.GetDpi(this);
        Left = cursor.X / dpi.DpiScaleX - circle.Width / 2;
        Top = cursor.Y / dpi.DpiScaleY - circle.Height / 2;
        SetWindowPos(new WindowInteropHelper(this).Handle, TopmostHandle, 0, 0, 0, 0, KeepPlace);
    }
}
