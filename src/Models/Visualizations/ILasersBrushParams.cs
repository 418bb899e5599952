namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Parameters with a lasers-style brush choice.
    /// </summary>
    public interface ILasersBrushParams : IParams
    {
        LasersBrushType Brush { get; set; }
    }
}
