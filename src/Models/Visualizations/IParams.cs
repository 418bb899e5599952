namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Stored parameters of a visualization.
    /// </summary>
    public interface IParams
    {
        void ResetDefaults();
    }
}
