using System;

namespace Mural.Core;

/// <summary>
/// Information about one attached display.
/// </summary>
public sealed record Display(
	string Id,        // \\.\DISPLAY1 – keys the settings
	string Key,       // "2077;Dell U2720Q" – identifies the same panel next boot
	string Name,
	PxRect Bounds,    // in pixels, across the whole arrangement
	int    Dpi,
	bool   Primary,
	int    Index)
{
	/// <summary>
	/// 96 DPI is 100% scale. 144 DPI gives 1.5.
	/// </summary>
	public double Scale => Dpi / 96.0;

	public int W => Bounds.W;
	public int H => Bounds.H;

	/// <summary>
	/// A square display counts as landscape, the same as Pic.Landscape.
	/// </summary>
	public bool Landscape => W >= H;
}
