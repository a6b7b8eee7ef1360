using System.Windows;

namespace EpicPen;

public static class Program
{
    /// <summary>
    /// The toolbar is owned by the overlay, so it always stays above the topmost overlay even
    /// after the overlay is clicked. Closing the toolbar ends the program.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        var overlay = new OverlayWindow();
        overlay.Show();
        app.Run(new ToolbarWindow(overlay) { Owner = overlay });
    }
}
