using System.Numerics;

namespace Obdera.Models.Visualizations.Blob
{
    /// <summary>
    /// A ball of the field: it adds Radius² / distance² at each point, so alone its surface is the
    /// sphere of Radius around Center.
    /// </summary>
    public struct Metaball
    {
        public Vector3 Center;
        public float Radius;
    }
}
