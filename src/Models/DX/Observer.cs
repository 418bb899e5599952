using System;
using System.Diagnostics;
using SharpDX;

namespace Obdera.Models.DX
{
    /// <summary>
    /// A slowly wandering viewpoint: moves a camera by the time elapsed since the observer was
    /// created. The camera's projection is left as it is.
    /// </summary>
    public class Observer
    {
        private readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>
        /// Sways the live camera around the position of the unmoved base camera, looking at the
        /// same target.
        /// </summary>
        public void MoveCamera(ref Camera camera, Camera baseCamera)
        {
            var t = (float)clock.Elapsed.TotalSeconds;
            var sway = new Vector3((float)Math.Sin(t * 0.3f), (float)Math.Sin(t * 0.2f) * 0.5f, 0);

            camera.Position = baseCamera.Position + sway;
            camera.Target = baseCamera.Target;
            camera.Up = baseCamera.Up;
            camera.Calculate();
        }

        /// <summary>
        /// Walks the camera around the origin at a distance of 12, rising and sinking a little,
        /// always looking at the origin.
        /// </summary>
        public void MoveCamera(Camera camera)
        {
            var t = (float)clock.Elapsed.TotalSeconds;
            var angle = t * 0.2f;

            camera.Position = new Vector3((float)Math.Cos(angle) * 12, 3 + (float)Math.Sin(t * 0.3f) * 2, (float)Math.Sin(angle) * 12);
            camera.Target = Vector3.Zero;
            camera.Up = Vector3.UnitY;
            camera.Calculate();
        }
    }
}
