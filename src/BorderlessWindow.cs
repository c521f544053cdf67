using UnityEngine;

/// <summary>
/// The player's window through the Windows API: framed or borderless, moved, minimised,
/// maximised and restored. The window starts framed.
/// </summary>
public static class BorderlessWindow
{
    public static bool framed = true;

    private const int GWL_STYLE = -16;
    private const uint WS_POPUP = 0x80000000;
    private const uint WS_VISIBLE = 0x10000000;
    private const uint WS_OVERLAPPEDWINDOW = 0x00CF0000;
    private const int SW_MAXIMIZE = 3;
    private const int SW_MINIMIZE = 6;
    private const int SW_RESTORE = 9;

    public static void SetFramelessWindow()
    {
        User32.SetWindowLong(User32.GetActiveWindow(), GWL_STYLE, WS_POPUP | WS_VISIBLE);
        framed = false;
    }

    public static void SetFramedWindow()
    {
        User32.SetWindowLong(User32.GetActiveWindow(), GWL_STYLE, WS_OVERLAPPEDWINDOW | WS_VISIBLE);
        framed = true;
    }

    /// <summary>
    /// Places the window at the given offset from the screen's top left corner; a drag's y grows
    /// upwards, the screen's downwards.
    /// </summary>
    public static void MoveWindowPos(Vector2 posDelta, int newWidth, int newHeight)
    {
        User32.SetWindowPos(User32.GetActiveWindow(), System.IntPtr.Zero, (int)posDelta.x, -(int)posDelta.y, newWidth, newHeight, 0);
    }

    public static void MinimizeWindow()
    {
        User32.ShowWindow(User32.GetActiveWindow(), SW_MINIMIZE);
    }

    public static void MaximizeWindow()
    {
        User32.ShowWindow(User32.GetActiveWindow(), SW_MAXIMIZE);
    }

    public static void RestoreWindow()
    {
        User32.ShowWindow(User32.GetActiveWindow(), SW_RESTORE);
    }
}
