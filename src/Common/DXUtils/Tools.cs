/*
 * Static SharpDX helpers: they fit an image over a target area, convert a Windows UI color, read
 * package files and pixel shaders, pick random unit directions, and project 3D points to 2D.
 * Shader loading goes through ReadData, and the 3D direction builds on the 2D one.
 */
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.IO;
using System;
using System.IO;
using System.Linq;
using Windows.ApplicationModel;
using DX = SharpDX.Direct2D1;

namespace Obdera.Common.DXUtils
{
    public static class Tools
    {
        public static RectangleF CalculateProportionalImageRect(float destinationWidth, float destinationHeight, Size2 size)
        {
            // FILL mode
            float w = size.Width;
            float h = size.Height;
            float ratioH = destinationWidth / w;
            float ratioV = destinationHeight / h;
            // The larger scale makes the image cover the whole destination and crops the overflow;
            // 200x100 into 100x100 gives ratio 1 and dx -50.
            var ratio = Math.Max(ratioH, ratioV);
            var dx = -(w * ratio - destinationWidth) / 2;
            var dy = -(h * ratio - destinationHeight) / 2;
            return new RectangleF(dx, dy, w * ratio, h * ratio);
        }

        public static Color ColorFromUI(Windows.UI.Color input)
        {
            return new Color(input.R, input.G, input.B, input.A);
        }

        public static byte[] ReadData(string relativePath)
        {
            // The path is resolved against the app package's install folder.
            return System.IO.File.ReadAllBytes(System.IO.Path.Combine(Package.Current.InstalledLocation.Path, relativePath));
        }

        public static PixelShader LoadPixelShader(Device device, string path)
        {
            var bytecode = ReadData(path);
            return new PixelShader(device, bytecode);
        }
        public static Vector2 PickRandomDirection2D()
        {
            float angle = Utilities.RandomBetween(0f, (float)(2 * Math.PI));
            return new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
        }

        public static Vector3 PickRandomDirection3D()
        {
            // use 2D random to create 3D direction
            float zp = Utilities.RandomBetween(-1f, 1f);
            Vector2 p = PickRandomDirection2D();
            // A uniform z in [-1,1] plus a uniform angle, scaled by sqrt(1-z²), gives a unit
            // vector; z 0.6 gives m 0.8.
            float m = (float)Math.Sqrt(1 - zp * zp);
            p *= m;
            return new Vector3(p.X, p.Y, zp);
        }

        public static Vector2 ProjectVectorOnto2d(Vector3 vector, Matrix matrix)
        {
            Vector4 cd = Vector3.Transform(vector, matrix);
           
            // Dividing by W gives device coordinates in [-1,1].
            cd.X /= cd.W;
            cd.Y /= cd.W;
            cd.Z /= cd.W;

            cd.X *= .5f;
            // Halving maps to [-0.5,0.5], and negating Y makes it point down.
            cd.Y *= -.5f;

            return new Vector2(cd.X, cd.Y);
        }
        
    }
}
