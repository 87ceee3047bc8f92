namespace Vites.Core;

/// <summary>
/// Capacity of one mounted volume. <see cref="Used"/> is derived as
/// <c>Total − Available</c> rather than taken from the filesystem's reported
/// "free" value, because that figure excludes blocks Windows has reserved for
/// shadow copies and the page/hibernate files — which would otherwise produce
/// an inflated used figure and undercount the physical drive.
/// </summary>
public sealed record DiskInfo(string Root, ulong Total, ulong Available)
{
    /// <summary>
    /// Clamped to 0 when Available exceeds Total, because unsigned subtraction would wrap to a huge
    /// value.
    /// </summary>
    public ulong Used => Total > Available ? Total - Available : 0;

    public double UsedFraction => Total == 0 ? 0 : (double)Used / Total;
}
