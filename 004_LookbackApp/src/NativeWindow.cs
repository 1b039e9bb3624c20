using System.Runtime.InteropServices;

namespace Lookback.App;

/// <summary>Pinta a barra de título da janela no Windows 11 (DWM).</summary>
internal static class NativeWindow
{
    private const int DWMWA_BORDER_COLOR = 34;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_TEXT_COLOR = 36;
    /// <summary>
    /// Build 22000 is the first Windows 11 build. Attributes 34 to 36 are only applied from that
    /// build on.
    /// </summary>
    private const int Windows11 = 22000;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>Cor da barra e da moldura; texto a branco. Sem efeito antes do Windows 11.</summary>
    public static void PaintTitleBar(nint hwnd, byte r, byte g, byte b)
    {
        if (hwnd == IntPtr.Zero || Environment.OSVersion.Version.Build < Windows11)
        {
            return;
        }

        try
        {
            // DWM expects 0x00BBGGRR, so (0x0F, 0x6C, 0xBD) becomes 0xBD6C0F.
            var color = r | g << 8 | b << 16;
            // White reads the same in either byte order.
            var white = 0xFFFFFF;
            DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref color, sizeof(int));
            DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref color, sizeof(int));
            DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref white, sizeof(int));
        }
        catch (Exception)
        {
        }
    }
}
