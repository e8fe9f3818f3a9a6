using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Mural.Core;

/// <summary>
/// Everything pixel-level.  Work happens on decoded buffers — image in,
/// buffer out, buffer to JPEG.
///
/// And the import: nothing is restricted to .jpg/.png/.bmp.  WIC
/// (BitmapDecoder) decodes every format with a codec installed — webp, heic,
/// tiff, the lot; no codec, no decode, no guesswork.
/// </summary>
public static class Imaging
{
    /// <summary>The extensions treated as pictures.</summary>
    public static readonly string[] Extensions = [".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".webp", ".bmp", ".dib", ".tif", ".tiff", ".heic", ".heif"];

    public static bool IsPicture(string path) =>
        Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>Size of a picture; a picture without one is invalid.</summary>
    public static (int W, int H) Probe(string path)
    {
        using var s = new Source(path);
        return s.W >= 1 && s.H >= 1
            ? (s.W, s.H)
            : throw new InvalidDataException("The picture has no size.");
    }

    /// <summary>
    /// Rotate/mirror per the EXIF orientation (1-8): phone photos are stored
    /// sideways with a tag, and without this the display fit is computed on
    /// the unrotated dimensions.
    /// </summary>
    public static BitmapSource Orient(BitmapSource image, int orientation)
    {
        BitmapSource Turn(BitmapSource s, Transform t)
        {
            var c = new TransformedBitmap(s, t); c.Freeze(); return c;
        }
        var flip = new ScaleTransform(-1, 1);
        return orientation switch
        {
            2 => Turn(image, flip),
            3 => Turn(image, new RotateTransform(180)),
            4 => Turn(image, new ScaleTransform(1, -1)),
            5 => Turn(Turn(image, new RotateTransform(90)), flip),
            6 => Turn(image, new RotateTransform(90)),
            7 => Turn(Turn(image, new RotateTransform(270)), flip),
            8 => Turn(image, new RotateTransform(270)),
            _ => image,
        };
    }

    /// <summary>
    /// The fill rectangle in one space: scale the source to cover the
    /// display's aspect, then sit it at the focal point, clamped inside the
    /// picture.
    /// </summary>
    public static (double X, double Y, double Width, double Height) FillRegion(
        double sw, double sh, double tw, double th, double fx, double fy)
    {
        // Start from the full source width and derive the height from the display's aspect; if
        // that height overflows the source, use the full height instead. Example: a 4000x3000
        // source on 1920x1080 gives 4000x2250.
        double fw = sw, fh = sw * th / tw;
        if (fh > sh) { fh = sh; fw = sh * tw / th; }
        return (
            Math.Clamp(fx * sw - fw / 2, 0, sw - fw),
            Math.Clamp(fy * sh - fh / 2, 0, sh - fh),
            fw, fh);
    }

    /// <summary>Clamp and round a float rect into a whole, always non-empty Int32Rect.</summary>
    private static Int32Rect Whole(double x, double y, double w, double h, int maxW, int maxH)
    {
        // X and Y are held below the max so that W and H, clamped from 1 to what is left, can
        // never be zero or run past the edge, even if the rounded input would.
        int X = Math.Clamp((int)Math.Round(x), 0, maxW - 1);
        int Y = Math.Clamp((int)Math.Round(y), 0, maxH - 1);
        int W = Math.Clamp((int)Math.Round(w), 1, maxW - X);
        int H = Math.Clamp((int)Math.Round(h), 1, maxH - Y);
        return new Int32Rect(X, Y, W, H);
    }

    /// <summary>
    /// Crop a region and resize to (tw,th), as Pbgra32.
    ///
    /// With fractional factors the transform can come out a pixel short of
    /// the target, so the scale is retried with slightly larger factors until
    /// the bitmap is at least as large as the target.
    /// </summary>
    public static byte[] Scale(BitmapSource image, Int32Rect region, int tw, int th)
    {
        // Passing the image itself when the region is the whole picture skips a CroppedBitmap
        // layer; any other region is cropped first.
        var cropped = region.X == 0 && region.Y == 0
            && region.Width == image.PixelWidth && region.Height == image.PixelHeight
            ? image : new CroppedBitmap(image, region);
        BitmapSource scaled = cropped;
        if (region.Width != tw || region.Height != th)
        {
            var factorX = (double)tw / region.Width;
            var factorY = (double)th / region.Height;
            scaled = new TransformedBitmap(cropped, new ScaleTransform(factorX, factorY));
            // Retries at most four times, each one adding a further pixel to the target before
            // dividing by the region; a bitmap still short after that is copied as it is and its
            // missing edge stays zero in the buffer.
            for (var extra = 0; extra < 4 && (scaled.PixelWidth < tw || scaled.PixelHeight < th); extra++)
            {
                factorX = (tw + .6 + extra) / region.Width;
                factorY = (th + .6 + extra) / region.Height;
                scaled = new TransformedBitmap(cropped, new ScaleTransform(factorX, factorY));
            }
        }

        var pixels = new FormatConvertedBitmap(scaled, PixelFormats.Pbgra32, null, 0);
        // Sized for the target, not the bitmap: the caller always gets tw * th * 4 bytes.
        var px = new byte[tw * th * 4];
        // The copy is clipped to the smaller of target and bitmap, while the stride stays tw * 4,
        // so a larger bitmap loses its right and bottom excess and a smaller one leaves zeroed
        // pixels.
        pixels.CopyPixels(new Int32Rect(0, 0, Math.Min(tw, pixels.PixelWidth), Math.Min(th, pixels.PixelHeight)), px, tw * 4, 0);
        return px;
    }

    private static BitmapSource FromPixels(byte[] px, int w, int h)
    {
        var b = BitmapSource.Create(w, h, 96, 96,
            PixelFormats.Bgr32, null, px, w * 4);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// One picture on one display of (w,h), by the look's fit: stretch, fit
    /// (letterboxed on the border colour or a blurred backdrop), centre,
    /// tile, or — by default — fill around the focal point.  The effects, if
    /// any, are applied to the result.
    /// </summary>
    public static byte[] Compose(
        Source src, int w, int h, Look look, double fx, double fy,
        Settings? effects = null)
    {
        var (br, bg, bb) = Text.Colour(look.Border, "#000000");
        byte[] px;

        switch (look.Fit)
        {
            case "stretch":
                px = Scale(src.Image, new Int32Rect(0, 0, src.W, src.H), w, h);
                break;
            case "fit":
            {
                // One factor for both axes keeps the picture's shape; the result is clamped to at
                // least one pixel so a thin picture still has a size.
                var f = Math.Min((double)w / src.W, (double)h / src.H);
                var fw = Math.Clamp((int)Math.Round(src.W * f), 1, w);
                var fh = Math.Clamp((int)Math.Round(src.H * f), 1, h);
                // The blurred backdrop is used only when there is a border to fill; otherwise a
                // solid colour, which the picture then covers.
                px = look.BlurBorder && (fw < w || fh < h) ? Backdrop(src, w, h, fx, fy) : Solid(w, h, br, bg, bb);
                Paste(px, w, h, Scale(src.Image, new Int32Rect(0, 0, src.W, src.H), fw, fh), fw, fh, (w - fw) / 2, (h - fh) / 2);
                break;
            }
            case "centre":
            {
                // Centre never scales: the picture shows at its own size, cut to the display
                // around the focal point if larger.
                var cw = Math.Min(src.W, w);
                var ch = Math.Min(src.H, h);
                var region = Whole(
                    Math.Clamp(fx * src.W - cw / 2.0, 0, src.W - cw),
                    Math.Clamp(fy * src.H - ch / 2.0, 0, src.H - ch),
                    cw, ch, src.W, src.H);
                px = look.BlurBorder && (cw < w || ch < h) ? Backdrop(src, w, h, fx, fy) : Solid(w, h, br, bg, bb);
                Paste(px, w, h, Scale(src.Image, region, cw, ch), cw, ch, (w - cw) / 2, (h - ch) / 2);
                break;
            }
            case "tile":
            {
                // The picture at its own size, repeated from the top-left corner.
                var tw = Math.Min(src.W, w);
                var th = Math.Min(src.H, h);
                // The tile is the picture's top-left corner, cut to at most one display.
                var tile = Scale(src.Image, new Int32Rect(0, 0, tw, th), tw, th);
                px = new byte[w * h * 4];
                for (int y = 0; y < h; y += th)
                {
                    for (int x = 0; x < w; x += tw)
                    {
                        // Tiles at the right and bottom edges are clipped by Paste.
                        Paste(px, w, h, tile, tw, th, x, y);
                    }
                }
                break;
            }
            default:
            {
                var (rx, ry, rw, rh) = FillRegion(src.W, src.H, w, h, fx, fy);
                px = Scale(src.Image, Whole(rx, ry, rw, rh, src.W, src.H), w, h);
                break;
            }
        }

        // Effects run after composing, so they also cover the borders and backdrop.
        if (effects is not null) { Effects(px, w, h, effects); }
        return px;
    }

    public static Dictionary<string, byte[]> ComposeSpan(
        Source src, IReadOnlyList<Display> displays, IReadOnlyDictionary<string, Slot> slots,
        double fx, double fy, Settings? effects = null)
    {
        // The spanned desktop is the bounding box of all slots, so gaps between monitors still
        // take up picture and the frames line up across them.
        double minX = slots.Values.Min(s => s.X), minY = slots.Values.Min(s => s.Y);
        double maxX = slots.Values.Max(s => s.X + s.W), maxY = slots.Values.Max(s => s.Y + s.H);
        var (fitX, fitY, fitW, fitH) = FillRegion(src.W, src.H, maxX - minX, maxY - minY, fx, fy);

        var outs = new Dictionary<string, byte[]>();
        foreach (var d in displays)
        {
            var slot = slots[d.Key];
            // Each display takes the share of the fill rectangle that its slot takes of the
            // bounding box, and its frame is rescaled to the display's own pixels.
            var region = Whole(
                fitX + (slot.X - minX) / (maxX - minX) * fitW,
                fitY + (slot.Y - minY) / (maxY - minY) * fitH,
                slot.W / (maxX - minX) * fitW,
                slot.H / (maxY - minY) * fitH,
                src.W, src.H);
            var frame = Scale(src.Image, region, d.W, d.H);
            if (effects is not null) { Effects(frame, d.W, d.H, effects); }
            outs[d.Key] = frame;
        }
        return outs;
    }

    /// <summary>
    /// Lay the monitors out into slots.
    ///
    /// Two modes and nothing between.  By scale, when the displays actually
    /// disagree on DPI: slots are sized by each display's scale, origin at
    /// the primary's top-left, and each display is placed against a placed
    /// neighbour whose edge it shares exactly.  Otherwise in device pixels:
    /// the slot is the display on the virtual desktop.
    /// </summary>
    public static Dictionary<string, Slot> SpanLayout(IReadOnlyList<Display> displays, bool byScale)
    {
        var slots = new Dictionary<string, Slot>();
        // With a single distinct DPI, or byScale off, the slots are the device-pixel bounds
        // unchanged.
        if (!byScale || displays.Select(d => d.Dpi).Distinct().Count() <= 1)
        {
            foreach (var d in displays) { slots[d.Key] = new Slot(d.Bounds.L, d.Bounds.T, d.W, d.H); }
            return slots;
        }

        // With no display marked primary the first in the list is the origin; an empty list throws
        // here.
        var first = displays.FirstOrDefault(d => d.Primary) ?? displays[0];
        slots[first.Key] = new Slot(0, 0, first.W / first.Scale, first.H / first.Scale);
        // Displays are compared by reference, so only the instance chosen as first is left out.
        var remaining = displays.Where(d => d != first).ToList();
        while (remaining.Count > 0)
        {
            var added = false;
            // Each pass, place anything adjacent to a placed slot — left, right,
            // above, or below — into slot coordinates.
            foreach (var display in remaining.ToList())
            {
                var width = display.W / display.Scale;
                var height = display.H / display.Scale;
                // Only displays already placed can serve as anchors; a display placed earlier in
                // this pass can anchor later ones.
                foreach (var placedDisplay in displays.Where(x => slots.ContainsKey(x.Key)))
                {
                    var anchor = slots[placedDisplay.Key];
                    var rowsOverlap = display.Bounds.T < placedDisplay.Bounds.B && placedDisplay.Bounds.T < display.Bounds.B;
                    var colsOverlap = display.Bounds.L < placedDisplay.Bounds.R && placedDisplay.Bounds.L < display.Bounds.R;
                    Slot? placed = null;

                    // Right neighbour: display's left edge == placed display's right edge
                    // AND they share a row. Place slot to the right of anchor.
                    if (display.Bounds.L == placedDisplay.Bounds.R && rowsOverlap)
                        placed = new Slot(anchor.X + anchor.W,
                            anchor.Y + (display.Bounds.T - placedDisplay.Bounds.T) / placedDisplay.Scale,
                            width, height);
                    // Left neighbour: display's right edge == placed display's left edge.
                    else if (display.Bounds.R == placedDisplay.Bounds.L && rowsOverlap)
                        placed = new Slot(anchor.X - width,
                            anchor.Y + (display.Bounds.T - placedDisplay.Bounds.T) / placedDisplay.Scale,
                            width, height);
                    // Bottom neighbour: display's top edge == placed display's bottom edge.
                    else if (display.Bounds.T == placedDisplay.Bounds.B && colsOverlap)
                        placed = new Slot(anchor.X + (display.Bounds.L - placedDisplay.Bounds.L) / placedDisplay.Scale,
                            anchor.Y + anchor.H,
                            width, height);
                    // Top neighbour: display's bottom edge == placed display's top edge.
                    else if (display.Bounds.B == placedDisplay.Bounds.T && colsOverlap)
                        placed = new Slot(anchor.X + (display.Bounds.L - placedDisplay.Bounds.L) / placedDisplay.Scale,
                            anchor.Y - height,
                            width, height);
                    if (placed is Slot slot)
                    {
                        slots[display.Key] = slot;
                        remaining.Remove(display);
                        added = true;
                        // The first matching anchor wins; the display is removed from the
                        // copy-independent list and no other anchor is tried.
                        break;
                    }
                }
            }
            // Another pass runs only if something was placed; when nothing is, the loop ends after
            // the fallback below.
            if (added) { continue; }

            // No display adjacent to any placed display — place each remaining
            // display at its offset from the primary in slot coordinates.
            foreach (var display in remaining)
            {
                // The fallback offset is divided by the primary's scale while the size uses the
                // display's own, so these slots may overlap or leave gaps next to the others.
                slots[display.Key] = new Slot(
                    (display.Bounds.L - first.Bounds.L) / first.Scale,
                    (display.Bounds.T - first.Bounds.T) / first.Scale,
                    display.W / display.Scale,
                    display.H / display.Scale);
            }
            break;
        }
        return slots;
    }

    /// <summary>
    /// Bounding shape of a monitor arrangement: the aspect of the layout's
    /// slots, and the width of the desktop in device pixels.
    /// </summary>
    public static (double Aspect, int Width) SpanShape(IReadOnlyList<Display> displays, bool byScale)
    {
        var layout = SpanLayout(displays, byScale);
        var width = layout.Values.Max(s => s.X + s.W) - layout.Values.Min(s => s.X);
        var height = layout.Values.Max(s => s.Y + s.H) - layout.Values.Min(s => s.Y);
        // The aspect comes from slot units, but the width is always in device pixels across all
        // bounds.
        return (width / height, displays.Max(d => d.Bounds.R) - displays.Min(d => d.Bounds.L));
    }

    private static byte[] Solid(int w, int h, byte r, byte g, byte b)
    {
        var px = new byte[w * h * 4];
        for (int i = 0; i < px.Length; i += 4) { px[i] = b; px[i + 1] = g; px[i + 2] = r; px[i + 3] = 255; }
        return px;
    }

    private static void Paste(byte[] canvas, int cw, int ch, byte[] img, int iw, int ih, int x, int y)
    {
        // Clip to the canvas once, here — a row that ran past the edge would
        // silently land on the next row.
        var copy = Math.Min(iw, cw - x);

        for (int row = Math.Min(ih, ch - y), j = 0; j < row; j++)
        {
            Buffer.BlockCopy(img, j * iw * 4, canvas, ((y + j) * cw + x) * 4, copy * 4);
        }
    }

    private static byte[] Backdrop(Source src, int w, int h, double fx, double fy)
    {
        // Fill the whole display at an eighth of its size, then blur: a soft,
        // dimmed edge rather than arbitrary pixels in the corner.
        var bw = Math.Max(16, w / 8); var bh = Math.Max(16, h / 8);
        var (rx, ry, rw, rh) = FillRegion(src.W, src.H, w, h, fx, fy);
        var small = Scale(src.Image, Whole(rx, ry, rw, rh, src.W, src.H), bw, bh);
        // The radius scales with the small height, at least 2: 1080 high gives 135 rows and a
        // radius of 6.
        BoxBlur(small, bw, bh, Math.Max(2, bh / 22));

        // Scaled back up to the display, then dimmed to three quarters.
        var big = Scale(FromPixels(small, bw, bh), new Int32Rect(0, 0, bw, bh), w, h);
        // Alpha is left alone; only the three colour channels are dimmed.
        for (int i = 0; i < big.Length; i += 4) { big[i] = (byte)(big[i] * 3 / 4); big[i + 1] = (byte)(big[i + 1] * 3 / 4); big[i + 2] = (byte)(big[i + 2] * 3 / 4); }
        return big;
    }

    /// <summary>
    /// Blur, then tint and dim, applied to a finished buffer.
    /// </summary>
    public static void Effects(byte[] px, int w, int h, Settings s)
    {
        // Blur is given per 1080 lines of height and halved to a radius: a blur of 10 on a
        // 2160-high display gives radius 10.
        if (s.Blur > 0) { BoxBlur(px, w, h, Math.Max(1, (int)Math.Round(s.Blur * h / 1080.0 / 2))); }

        // Tint is capped at 60 and dim at 80 percent, so the picture never vanishes entirely into
        // the tint or black.
        var tint = Math.Clamp(s.TintStrength, 0, 60);
        var dim = Math.Clamp(s.Dim, 0, 80);
        if (tint == 0 && dim == 0) { return; }
        var (tr, tg, tb) = Text.Colour(s.Tint, "#000000");
        // Each channel is precomputed as a 256-entry table — mixed toward the
        // tint, then dimmed — and then just looked up.
        var mr = new byte[256]; var mg = new byte[256]; var mb = new byte[256];
        // Mix first blends toward the tint by its percentage, then scales by what dim leaves.
        // Example: v 200, target 0, tint 50, dim 20 gives 100 then 80.
        byte Mix(int v, int target) => (byte)Math.Clamp((int)Math.Round(((v * (100 - tint)) + (target * tint)) / 100.0 * (100 - dim) / 100.0), 0, 255);
        for (var v = 0; v < 256; v++) { mr[v] = Mix(v, tr); mg[v] = Mix(v, tg); mb[v] = Mix(v, tb); }
        for (int i = 0; i < px.Length; i += 4) { px[i + 2] = mr[px[i + 2]]; px[i + 1] = mg[px[i + 1]]; px[i] = mb[px[i]]; }
    }

    private static void BoxBlur(byte[] px, int w, int h, int radius)
    {
        if (radius < 1) { return; }

        // Three rounds of a box blur converge on a Gaussian.  Each pass is a
        // sliding window: one along the rows, one down the columns.
        var tmp = new byte[px.Length];
        // Each round goes rows into tmp and columns back into px, so after three rounds the result
        // is in px.
        for (var round = 0; round < 3; round++) { Pass(px, tmp, w, h, radius, across: true); Pass(tmp, px, w, h, radius, across: false); }

        void Pass(byte[] from, byte[] to, int m, int n, int r, bool across)
        {
            // m = width, n = height.  `across` runs along the rows; otherwise
            // down the columns, one row's stride between elements of a line.
            int length = across ? m : n, lines = across ? n : m;
            int step = across ? 4 : m * 4;
            int count = 2 * r + 1;
            for (var line = 0; line < lines; line++)
            {
                var row = across ? line * m * 4 : line * 4;

                for (var c = 0; c < 3; c++)
                {
                    int sum = 0;

                    // Prime the window; samples before the line's start repeat
                    // its edge.
                    for (var k = -r; k <= r; k++) { sum += from[row + Math.Clamp(k, 0, length - 1) * step + c]; }

                    for (var i = 0; i < length; i++)
                    {
                        // Only channels 0-2 are blurred; alpha keeps its value from the
                        // destination.
                        to[row + i * step + c] = (byte)(sum / count);
                        // Slide the window one step: add the sample entering on the right, drop
                        // the one leaving on the left, both clamped to the line.
                        sum += from[row + Math.Min(i + r + 1, length - 1) * step + c] - from[row + Math.Max(i - r, 0) * step + c];
                    }
                }
            }
        }
    }

    public static void SaveJpeg(byte[] px, int w, int h, string file, int quality = 95)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(FromPixels(px, w, h)));

        // Writing to a side file and moving it over the target means readers never see a
        // half-written JPEG.
        var tmp = file + ".tmp";
        using (var s = File.Create(tmp)) { encoder.Save(s); }
        File.Move(tmp, file, overwrite: true);
    }

    public static void Thumb(string path, string file, int size = 360)
    {
        using var s = new Source(path);
        // The factor is capped at 1, so a small picture keeps its size rather than being enlarged.
        var f = Math.Min(1.0, (double)size / Math.Max(s.W, s.H));
        var w = Math.Max(1, (int)Math.Round(s.W * f));
        var h = Math.Max(1, (int)Math.Round(s.H * f));
        SaveJpeg(Scale(s.Image, new Int32Rect(0, 0, s.W, s.H), w, h), w, h, file, quality: 85);
    }

    /// <summary>
    /// Decode an image WIC recognises — every format with a codec — or null
    /// when it cannot be decoded.
    /// </summary>
    /// <param name="decodeWidth">
    /// When positive, decode to this width instead of full resolution.
    /// </param>
    public static BitmapSource? Load(string file, int decodeWidth = 0)
    {
        try
        {
            var b = new BitmapImage();
            b.BeginInit();
            b.CacheOption = BitmapCacheOption.OnLoad;
            if (decodeWidth > 0)
            {
                // Height scales with the source's aspect ratio, so the picture
                // stays its own shape.
                b.DecodePixelWidth = decodeWidth;
            }
            // Colour profiles are ignored.
            b.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            b.UriSource = new Uri(file);
            b.EndInit();
            b.Freeze();
            return b;
        }
        catch { return null; }
    }

    /// <summary>
    /// Decode the first frame straight off the disk, at full size, as Pbgra32.
    /// The stream is shared for reading, writing and deleting, and is closed
    /// as soon as the pixels are read.
    /// </summary>
    public static (byte[] Px, int W, int H) Read(string file)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        // Frames[0] only: a multi-frame file gives its first frame.
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
        var px = Scale(frame, new Int32Rect(0, 0, frame.PixelWidth, frame.PixelHeight), frame.PixelWidth, frame.PixelHeight);
        return (px, frame.PixelWidth, frame.PixelHeight);
    }
}
