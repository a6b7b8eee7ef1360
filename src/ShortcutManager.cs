/*
 * Registers global Ctrl+Shift+letter hotkeys on the toolbar window and routes them to overlay
 * actions. The constructor hooks the window's message loop, loads saved letters when they pass
 * validation, and registers them. WndProc maps each hotkey id back to an action. ShowSettings lets
 * the user pick new letters and saves them only after they register, restoring the previous set
 * otherwise.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace EpicPen;

public sealed class ShortcutManager : IDisposable
{
    /// <summary>
    /// Windows posts this when a registered hotkey is pressed; wParam carries the id given to
    /// RegisterHotKey.
    /// </summary>
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// MOD_CONTROL | MOD_SHIFT, so every hotkey needs both keys held with its letter.
    /// </summary>
    private const uint ControlShift = 0x0002 | 0x0004;
    private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EpicPen", "shortcuts.json");
    /// <summary>
    /// Position i here, in Defaults and in letters matches hotkey id 0x1004 + i and case i in
    /// WndProc, so reordering changes which letter triggers which action.
    /// </summary>
    private static readonly string[] Names = ["펜", "마우스", "지우개", "전체 지우기", "흰 배경"];
    private static readonly string[] Defaults = ["P", "M", "E", "D", "W"];
    private readonly Window owner;
    private readonly OverlayWindow overlay;
    /// <summary>
    /// Read once in the constructor, so the window must already have its native handle when this
    /// object is built.
    /// </summary>
    private readonly nint handle;
    private readonly HwndSource? source;
    private string[] letters = (string[])Defaults.Clone();
    /// <summary>
    /// Only ids that registered successfully, so Unregister releases exactly those.
    /// </summary>
    private readonly List<int> registered = [];

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    public ShortcutManager(Window window, OverlayWindow target)
    {
        owner = window;
        overlay = target;
        handle = new WindowInteropHelper(window).Handle;
        source = HwndSource.FromHwnd(handle);
        source?.AddHook(WndProc);
        try
        {
            if (File.Exists(SettingsPath))
            {
                var loaded = JsonSerializer.Deserialize<string[]>(File.ReadAllText(SettingsPath));
                // A missing, unreadable, malformed or invalid file leaves the defaults in place.
                if (loaded is not null && Valid(loaded))
                {
                    letters = loaded;
                }
            }
        }
        catch (IOException) { }
        catch (JsonException) { }
        catch (UnauthorizedAccessException) { }
        // The result is ignored here; if any letter is taken, no hotkeys remain registered until
        // the user saves a set that works.
        Register();
    }

    /// <summary>
    /// Needs one entry per action, each a single letter A–Z, with no repeats: ["P","M","E","D","P"]
    /// fails on the duplicate, and "p" fails the range check.
    /// </summary>
    private static bool Valid(string[] values) =>
        values.Length == Names.Length && values.All(x => x.Length == 1 && x[0] is >= 'A' and <= 'Z') &&
        values.Distinct().Count() == values.Length;

    private void Unregister()
    {
        foreach (var id in registered)
        {
            UnregisterHotKey(handle, id);
        }
        registered.Clear();
    }

    private bool Register()
    {
        Unregister();
        for (var index = 0; index < letters.Length; index++)
        {
            // An uppercase letter's char code equals its virtual-key code, so the letter is passed
            // directly.
            if (!RegisterHotKey(handle, 0x1004 + index, ControlShift, letters[index][0]))
            {
                // All-or-nothing: one failure releases the hotkeys already taken in this pass.
                Unregister();
                return false;
            }
            registered.Add(0x1004 + index);
        }
        return true;
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != WmHotkey)
        {
            return 0;
        }
        // wParam 0x1006 gives index 2, the eraser; ids outside the table are left unhandled.
        var index = wParam.ToInt32() - 0x1004;
        if (index < 0 || index >= Names.Length)
        {
            return 0;
        }
        handled = true;
        switch (index)
        {
            case 0:
                overlay.SetTool(DrawTool.Pen);
                break;
            case 1:
                overlay.SetTool(DrawTool.Mouse);
                break;
            case 2:
                overlay.SetTool(DrawTool.Eraser);
                break;
            case 3:
                overlay.Clear();
                break;
            case 4:
                overlay.ToggleWhiteboard();
                break;
        }
        return 0;
    }

    public void ShowSettings(Window parent)
    {
        var dialog = new Window
        {
            Title = "단축키 설정",
            Owner = parent,
            Width = 340,
            Height = 350,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize
        };
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = "모든 단축키는 Ctrl + Shift + 선택한 문자입니다.", Margin = new Thickness(0, 0, 0, 12) });
        var boxes = new List<ComboBox>();
        for (var index = 0; index < Names.Length; index++)
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
            row.Children.Add(new TextBlock { Text = Names[index], Width = 115, VerticalAlignment = VerticalAlignment.Center });
            var box = new ComboBox { Width = 130, ItemsSource = Enumerable.Range('A', 26).Select(x => ((char)x).ToString()).ToArray(), SelectedItem = letters[index] };
            row.Children.Add(box);
            boxes.Add(box);
            panel.Children.Add(row);
        }
        var save = new Button { Content = "저장", Height = 32, Margin = new Thickness(0, 12, 0, 0) };
        save.Click += (_, _) =>
        {
            // An empty selection becomes "", which fails the one-letter rule in Valid.
            var proposed = boxes.Select(x => x.SelectedItem?.ToString() ?? "").ToArray();
            if (!Valid(proposed))
            {
                System.Windows.MessageBox.Show(dialog, "단축키 문자가 중복되지 않도록 설정해 주세요.");
                return;
            }
            // Register reads the field, so the new letters are swapped in first; on failure the
            // old ones are restored and registered again.
            var previous = letters;
            letters = proposed;
            if (!Register())
            {
                letters = previous;
                Register();
                System.Windows.MessageBox.Show(dialog, "다른 프로그램이 사용 중인 단축키입니다. 다른 문자를 선택해 주세요.");
                return;
            }
            // Written only after registration succeeded.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(letters));
            dialog.Close();
        };
        panel.Children.Add(save);
        dialog.Content = panel;
        dialog.ShowDialog();
    }

    public void Dispose()
    {
        Unregister();
        source?.RemoveHook(WndProc);
    }
}
