using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Mural.Core;

/// <summary>
/// A decoded picture, with the file it came from held open.
///
/// Decoding is deferred until the image is drawn, so the handle has to stay
/// open for as long as the wallpaper is there: closing it after the draw
/// would leave the picture unreadable the moment the screen next repainted.
/// </summary>
public sealed class Source : IDisposable
{
    private readonly FileStream _stream;

    public BitmapSource Image { get; }
    public int W => Image.PixelWidth;
    public int H => Image.PixelHeight;

    /// <summary>True when the file carried its own colour profile.</summary>
    public bool ProfileApplied { get; }

    /// <summary>
    /// The camera's EXIF orientation, kept as metadata rather than baked into
    /// the pixels. Phones store photographs sideways or upside down and say
    /// so in a tag; ignoring it is why portraits arrived lying on their side.
    /// </summary>
    public int Orientation { get; }

    public Source(string path)
    {
        // Other programs may still write, rename or delete the file while it is held open.
        _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);

        try
        {
            // The decoder leaves the profile alone so the conversion below can be done explicitly.
            // With no cache, pixels are read from the stream when drawn.
            var decoder = BitmapDecoder.Create(_stream,
                BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.None);
            // Only the first frame is used.
            var frame = decoder.Frames[0];
            BitmapSource img = frame;

            // A picture in another colour space shows up dull and flat next to
            // other photographs. Convert it to sRGB first; where that fails
            // the frame is used as it is.
            try
            {
                var profile = frame.ColorContexts;
                if (profile is { Count: > 0 })
                {
                    img = new ColorConvertedBitmap(img, profile[0],
                        new ColorContext(PixelFormats.Bgra32), PixelFormats.Bgra32);
                    ProfileApplied = true;
                }
            }
            catch
            {
                // This falls back to the unconverted frame, and ProfileApplied stays false.
                img = frame;
            }

            Orientation = ReadOrientation(frame);
            img = Imaging.Orient(img, Orientation);

            Image = img;
        }
        catch
        {
            // No Source exists to be disposed later, so the handle is closed here before
            // rethrowing.
            _stream.Dispose();
            throw;
        }
    }

    // Read from the frame's metadata; a missing or out-of-range value counts
    // as upright.
    private static int ReadOrientation(BitmapFrame frame)
    {
        try
        {
            if (frame.Metadata is BitmapMetadata meta
                && meta.GetQuery("System.Photo.Orientation") is { } q)
            {
                // EXIF orientations run from 1 to 8, so a stored 0 or 9 is read as 1.
                return Convert.ToInt32(q) is >= 1 and <= 8 and var o ? o : 1;
            }
        }
        catch
        {
        }
        return 1;
    }

    /// <summary>
    /// After this the picture can no longer be decoded.
    /// </summary>
    public void Dispose() => _stream.Dispose();
}
