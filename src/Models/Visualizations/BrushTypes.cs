namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Colouring of the bars: a rainbow across or along them, or the user's colour.
    /// </summary>
    public enum BarsBrushType
    {
        Horizontal,
        Vertical,
        Custom
    }

    /// <summary>
    /// Colouring of the lasers-style visualizations.
    /// </summary>
    public enum LasersBrushType
    {
        Single,
        Multiple,
        Rainbow,
        Rotating,
        Custom
    }

    /// <summary>
    /// Layout of the 3D bars.
    /// </summary>
    public enum Bars3DOrderType
    {
        Square,
        Circle
    }

    /// <summary>
    /// Edge of the eclipse: a wave or bars.
    /// </summary>
    public enum EclipseEdgeType
    {
        Wave,
        Bars
    }
}
