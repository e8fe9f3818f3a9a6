/*
 * Checks picture geometry. It covers which part of a picture fills a display around a focus point,
 * and how a span across displays of different scaling is laid out and shaped.
 */
using Mural.Core;

namespace Mural.Tests;

public class ImagingTests
{
    [Fact]
    public void FillRegion_sits_at_the_focus_clamped_inside_the_picture()
    {
        // 4000x3000 onto 16:9 keeps the full width; onto 9:16 the full height.
        Assert.Equal((0.0, 375.0, 4000.0, 2250.0), Imaging.FillRegion(4000, 3000, 1920, 1080, 0.5, 0.5));
        // Centred on y = 3000 the top would be 1875, so it is clamped to 3000 − 2250 = 750.
        Assert.Equal((0.0, 750.0, 4000.0, 2250.0), Imaging.FillRegion(4000, 3000, 1920, 1080, 0.5, 1));
        // Onto 1080×1920 the full height is kept and the width is 3000 × 1080 / 1920 = 1687.5; a
        // window centred on x = 0.95 × 4000 = 3800 would start at 2956.25, so it is clamped to the
        // right edge at 2312.5.
        Assert.Equal((4000 - 1687.5, 0.0, 1687.5, 3000.0), Imaging.FillRegion(4000, 3000, 1080, 1920, 0.95, 0));
    }

    [Fact]
    public void Span_across_two_scales()
    {
        Display[] displays =
        [
            SimDesktop.Monitor("A", 0, 0, 1920, 1080, 96, primary: true),
            SimDesktop.Monitor("B", 1920, 0, 3840, 2160, 192),
        ];

        var scaled = Imaging.SpanLayout(displays, true);
        Assert.Equal(new Slot(0, 0, 1920, 1080), scaled["A"]);
        Assert.Equal(new Slot(1920, 0, 1920, 1080), scaled["B"]);
        Assert.Equal(new Slot(1920, 0, 3840, 2160), Imaging.SpanLayout(displays, false)["B"]);

        // Scaled, B shrinks to 1920×1080, so the span is 3840 by 1080; unscaled it is 5760 by
        // 2160, while the second value stays 5760, the sum of the physical widths.
        Assert.Equal((3840 / 1080.0, 5760), Imaging.SpanShape(displays, true));
        Assert.Equal((5760 / 2160.0, 5760), Imaging.SpanShape(displays, false));
    }
}
