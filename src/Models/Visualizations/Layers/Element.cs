namespace Obdera.Models.Visualizations.Layers
{
    using SharpDX;

    /// <summary>
    /// One box of the scene, driven by the spectrum band Id.
    /// </summary>
    public class Element
    {
        public int Id { get; set; }

        /// <summary>
        /// Where the box stands before its layer turns.
        /// </summary>
        public Vector3 BasePosition { get; set; }

        /// <summary>
        /// The centre of the box's base.
        /// </summary>
        public Vector3 Position { get; set; }

        public Color4 Color { get; set; }
    }
}
