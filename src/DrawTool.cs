/*
 * Lists the tools the toolbar and hotkeys select on the overlay.
 */
namespace EpicPen;

public enum DrawTool { Mouse, Pen, Highlighter, Eraser, Line, Rectangle, Ellipse, Text }
