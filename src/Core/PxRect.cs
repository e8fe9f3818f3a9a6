/*
 * An immutable pixel rectangle held as left, top, width and height.
 */
namespace Mural.Core;

public readonly record struct PxRect(int L, int T, int W, int H)
{
	/// <summary>
	/// Right and bottom edges are derived, e.g. L 10 and W 5 give R 15.
	/// </summary>
	public int R => L + W;

	public int B => T + H;

	public override string ToString() => $"{L},{T} {W}x{H}";
}
