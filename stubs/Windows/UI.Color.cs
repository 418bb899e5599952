// Stand-in for the Windows Runtime: Windows.UI.Color and the named colours the app uses.
using System;

namespace Windows.UI
{
    public struct Color : IEquatable<Color>
    {
        public byte A, R, G, B;

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };

        /// <summary>"#AARRGGBB", as the Windows Runtime writes it.</summary>
        public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";

        public bool Equals(Color other) => A == other.A && R == other.R && G == other.G && B == other.B;
        public override bool Equals(object obj) => obj is Color other && Equals(other);
        public override int GetHashCode() => (A << 24) | (R << 16) | (G << 8) | B;
        public static bool operator ==(Color left, Color right) => left.Equals(right);
        public static bool operator !=(Color left, Color right) => !left.Equals(right);
    }

    /// <summary>
    /// Holds only some of the named colours of the Windows Runtime Colors class.
    /// </summary>
    public static class Colors
    {
        static Color Argb(uint value) => Color.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);

        public static Color Aqua => Argb(0xFF00FFFF);
        public static Color Aquamarine => Argb(0xFF7FFFD4);
        public static Color Black => Argb(0xFF000000);
        public static Color Blue => Argb(0xFF0000FF);
        public static Color BlueViolet => Argb(0xFF8A2BE2);
        public static Color CornflowerBlue => Argb(0xFF6495ED);
        public static Color Cyan => Argb(0xFF00FFFF);
        public static Color DeepPink => Argb(0xFFFF1493);
        public static Color DeepSkyBlue => Argb(0xFF00BFFF);
        public static Color DodgerBlue => Argb(0xFF1E90FF);
        public static Color ForestGreen => Argb(0xFF228B22);
        public static Color Green => Argb(0xFF008000);
        public static Color LightGray => Argb(0xFFD3D3D3);
        public static Color LightGreen => Argb(0xFF90EE90);
        public static Color LightSalmon => Argb(0xFFFFA07A);
        public static Color LightYellow => Argb(0xFFFFFFE0);
        public static Color Lime => Argb(0xFF00FF00);
        public static Color Orange => Argb(0xFFFFA500);
        public static Color PaleVioletRed => Argb(0xFFDB7093);
        public static Color Red => Argb(0xFFFF0000);
        public static Color RoyalBlue => Argb(0xFF4169E1);
        public static Color SkyBlue => Argb(0xFF87CEEB);
        public static Color Transparent => Argb(0x00FFFFFF);
        public static Color Violet => Argb(0xFFEE82EE);
        public static Color White => Argb(0xFFFFFFFF);
        public static Color Yellow => Argb(0xFFFFFF00);
    }
}
