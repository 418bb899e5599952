/*
 * Holds the camera vectors and matrices; Calculate rebuilds the left-handed view matrix from
 * Position, Target and Up.
 */
using SharpDX;

namespace Obdera.Models.DX
{
    public class Camera
    {
        public Vector3 Position { get; set; }
        public Vector3 Target { get; set; }
        public Vector3 Up { get; set; }
        public Matrix ViewMatrix { get; set; }
        public Matrix Projection { get; set; }

        public void Calculate()
        {
            ViewMatrix = Matrix.LookAtLH(Position, Target, Up);
            // The inverse view matrix keeps the eye translation in its fourth row, so transposing
            // it exposes that row as Column4 and Position is recomputed from the matrix.
            Vector4 position = Matrix.Transpose(Matrix.Invert(ViewMatrix)).Column4;
            Position = new Vector3(position.X, position.Y, position.Z);
        }
    }
}
