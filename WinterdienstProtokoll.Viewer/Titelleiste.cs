using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace WinterdienstProtokoll.Viewer;

/// <summary>
/// Färbt die Titelleiste eines Fensters in der Farbe des Programms (#16233F, wie der Dateiname)
/// mit weißer Schrift — über die Farbattribute des Desktop Window Managers.
/// </summary>
internal static class Titelleiste
{
    private const int DwmwaCaptionColor = 35;
    private const int DwmwaTextColor = 36;

    /// <summary>#16233F als COLORREF, also 0x00BBGGRR.</summary>
    private const int Markenfarbe = 0x003F2316;
    private const int Weiss = 0x00FFFFFF;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr fenster, int attribut, ref int wert, int groesse);

    public static void FaerbeInMarkenfarben(Window fenster)
    {
        var handle = new WindowInteropHelper(fenster).Handle;
        var leiste = Markenfarbe;
        var schrift = Weiss;

        // Windows-Fassungen ohne diese Attribute antworten mit einem Fehlercode; die Leiste
        // bleibt dann, wie sie ist.
        DwmSetWindowAttribute(handle, DwmwaCaptionColor, ref leiste, sizeof(int));
        DwmSetWindowAttribute(handle, DwmwaTextColor, ref schrift, sizeof(int));
    }
}
