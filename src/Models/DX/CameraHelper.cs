using SharpDX;

namespace Obdera.Models.DX
{
    public static class CameraHelper
    {
        /// <summary>
        /// Six cameras at <paramref name="center"/> looking along +X, -X, +Y, -Y, +Z and -Z, the
        /// face order of <see cref="CubeMapRenderTarget"/>, each with a 90° square projection.
        /// </summary>
        public static Camera[] CreateCubeMapCameras(Vector3 center)
        {
            var directions = new[] { Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ };
            var ups = new[] { Vector3.UnitY, Vector3.UnitY, -Vector3.UnitZ, Vector3.UnitZ, Vector3.UnitY, Vector3.UnitY };
            var cameras = new Camera[6];

            for (int i = 0; i < cameras.Length; i++)
            {
                cameras[i] = new Camera
                {
                    Position = center,
                    Target = center + directions[i],
                    Up = ups[i],
                    Projection = Matrix.PerspectiveFovLH(MathUtil.PiOverTwo, 1f, 0.01f, 1000f)
                };
                cameras[i].Calculate();
            }

            return cameras;
        }
    }
}
