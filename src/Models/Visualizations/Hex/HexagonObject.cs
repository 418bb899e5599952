using SharpDX;

namespace Obdera.Models.Visualizations.Hex
{
    /// <summary>
    /// One column of the field: its ambient colour, the height of its base and its depth.
    /// </summary>
    public class HexagonObject
    {
        public Color3 Ambient { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }
}
