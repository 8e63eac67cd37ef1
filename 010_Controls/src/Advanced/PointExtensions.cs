// =====================================================================================================
// Name: PointExtensions.cs
// Desc: GeometryUtils' origin sums and Acquire.Utils' point conversions as calls on the point itself.
// =====================================================================================================

using System.Windows;

namespace BraraRia
{
    /// <summary>
    /// Extension methods only; each passes its receiver and argument straight through, so behaviour
    /// and rounding are whatever the called helper does.
    /// </summary>
    internal static class PointExtensions
    {
        /// <summary>
        /// The receiver is the origin, so a.AddToOrigin(b) equals GeometryUtils.AddToOrigin(a, b)
        /// with the argument order kept.
        /// </summary>
        public static Point AddToOrigin(this Point origin, Point point)
        {
            return GeometryUtils.AddToOrigin(origin, point);
        }

        public static Point NormalizeToOrigin(this Point origin, Point point)
        {
            return GeometryUtils.NormalizeToOrigin(origin, point);
        }

        /// <summary>
        /// System.Drawing.Point holds integer coordinates while System.Windows.Point holds doubles,
        /// so the two conversions are not exact inverses for fractional values.
        /// </summary>
        public static Point ToWindowsPoint(this System.Drawing.Point point)
        {
            return Acquire.Utils.ToWindowsPoint(point);
        }

        public static System.Drawing.Point ToDrawingPoint(this Point point)
        {
            return Acquire.Utils.ToDrawingPoint(point);
        }
    }
}
