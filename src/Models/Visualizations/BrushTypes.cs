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
    /// Colouring of the lasers-style visualizations. One rotating colour is called Single, Rainbow or
    /// Rotating by the visualizations that use it.
    /// </summary>
    public enum LasersBrushType
    {
        Single,
        Multiple,
        Custom,
        Rainbow = Single,
        Rotating = Single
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
