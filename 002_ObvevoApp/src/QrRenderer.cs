/*
 * Turns text into a QR code bitmap with one pixel per module, medium error correction and a
 * 4-module white border on every side.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Net.Codecrete.QrCodeGenerator;

namespace Obvevo.App;

/// <summary>
/// Pixel a pixel com <see cref="WriteableBitmap.Lock"/>: 4 módulos de
/// margem, só preto e branco (contraste máximo).
/// </summary>
public static class QrRenderer
{
    private const int QuietZone = 4;

    public static unsafe Bitmap Render(string texto)
    {
        QrCode qr = QrCode.EncodeText(texto, QrCode.Ecc.Medium);
        // Side in pixels: a 21-module code becomes 21 + 2 × 4 = 29.
        int size = qr.Size + QuietZone * 2;
        WriteableBitmap bmp = new(new PixelSize(size, size), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Opaque);
        using ILockedFramebuffer lockV = bmp.Lock();
        for (int y = 0; y < size; y++)
        {
            uint* row = (uint*)(lockV.Address + y * lockV.RowBytes);
            for (int x = 0; x < size; x++)
            {
                // Shifted coordinates fall outside the code inside the border, where GetModule
                // returns false, so those pixels come out white.
                bool dark = qr.GetModule(x - QuietZone, y - QuietZone);
                row[x] = dark ? 0xFF000000u : 0xFFFFFFFFu;
            }
        }
        return bmp;
    }
}
