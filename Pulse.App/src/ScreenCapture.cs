/*
 * Takes the pixels a window covers on the screen, as shown, for the smoke test's Screen option.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Pulse.App;

public static class ScreenCapture
{
    /// <summary>The screen's pixels under the window's outer bounds.</summary>
    public static BitmapSource Window(Window window)
    {
        // The handle is zero until the window has been shown, and GetWindowRect then fails, which
        // throws here.
        var handle = new WindowInteropHelper(window).Handle;
        if (!GetWindowRect(handle, out var r)) throw new InvalidOperationException("The window has no place on the screen.");
        // Right and Bottom are exclusive, so Left 100 and Right 900 give a width of 800 pixels.
        int width = r.Right - r.Left, height = r.Bottom - r.Top;

        var screen = GetDC(IntPtr.Zero);
        var memory = CreateCompatibleDC(screen);
        // Made compatible with the screen DC rather than the new memory DC, whose default bitmap
        // is monochrome.
        var bitmap = CreateCompatibleBitmap(screen, width, height);
        // The DC's previous object is kept so it can be selected back before the bitmap becomes an
        // image and is deleted.
        var old = SelectObject(memory, bitmap);
        try
        {
            // Copies the window's area of the screen into the bitmap's top-left corner, pixel for
            // pixel.
            BitBlt(memory, 0, 0, width, height, screen, r.Left, r.Top, SrcCopy);
            SelectObject(memory, old);
            // The image gets its own copy of the pixels, so the GDI bitmap can be deleted in
            // finally.
            var image = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Frozen so other threads can read it.
            image.Freeze();
            return image;
        }
        finally
        {
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    private const int SrcCopy = 0x00CC0020;

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hwnd, out Rect rect);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height, IntPtr src, int sx, int sy, int rop);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
}
