namespace Mural.Core;

/// <summary>
/// Where one screen's wallpaper goes, expressed against the whole desktop:
/// a top-left corner, and a width and height.
/// </summary>
public readonly record struct Slot(double X, double Y, double W, double H);
