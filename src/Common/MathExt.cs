using System;

namespace Obdera.Common
{
    /// <summary>
    /// Angle constants for code that works in degrees.
    /// </summary>
    public static class MathExt
    {
        /// <summary>
        /// Degrees to radians: an angle in degrees times D2R is the same angle in radians.
        /// </summary>
        public const double D2R = Math.PI / 180;
    }
}
