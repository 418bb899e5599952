// Stand-in for Win2D's Microsoft.Graphics.Canvas.Effects: effects keep their sources and settings and are images
// that draw nothing; a pixel shader keeps its bytecode, which is never run.
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Microsoft.Graphics.Canvas.Effects
{
    public enum EffectOptimization { Default = 0, Speed = 1 }

    public struct Matrix5x4
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;
        public float M51, M52, M53, M54;
    }

    public sealed class GaussianBlurEffect : ICanvasImage, IDisposable
    {
        public ICanvasImage Source { get; set; }
        public float BlurAmount { get; set; } = 3;
        public EffectOptimization Optimization { get; set; }
        public void Dispose() { }
    }

    public sealed class DirectionalBlurEffect : ICanvasImage, IDisposable
    {
        public ICanvasImage Source { get; set; }
        public float BlurAmount { get; set; } = 3;
        public float Angle { get; set; }
        public EffectOptimization Optimization { get; set; }
        public void Dispose() { }
    }

    public sealed class Transform2DEffect : ICanvasImage, IDisposable
    {
        public ICanvasImage Source { get; set; }
        public Matrix3x2 TransformMatrix { get; set; } = Matrix3x2.Identity;
        public void Dispose() { }
    }

    public sealed class BorderEffect : ICanvasImage, IDisposable
    {
        public ICanvasImage Source { get; set; }
        public CanvasEdgeBehavior ExtendX { get; set; }
        public CanvasEdgeBehavior ExtendY { get; set; }
        public void Dispose() { }
    }

    public sealed class TurbulenceEffect : ICanvasImage, IDisposable
    {
        public Vector2 Frequency { get; set; } = new Vector2(0.01f);
        public Vector2 Size { get; set; }
        public int Octaves { get; set; } = 1;
        public int Seed { get; set; }
        public bool CacheOutput { get; set; }
        public void Dispose() { }
    }

    public sealed class DisplacementMapEffect : ICanvasImage, IDisposable
    {
        public ICanvasImage Source { get; set; }
        public ICanvasImage Displacement { get; set; }
        public float Amount { get; set; }
        public void Dispose() { }
    }

    public sealed class ColorMatrixEffect : ICanvasImage, IDisposable
    {
        public ICanvasImage Source { get; set; }
        public Matrix5x4 ColorMatrix { get; set; } = new Matrix5x4 { M11 = 1, M22 = 1, M33 = 1, M44 = 1 };
        public void Dispose() { }
    }

    public sealed class SaturationEffect : ICanvasImage, IDisposable
    {
        public ICanvasImage Source { get; set; }
        public float Saturation { get; set; } = 0.5f;
        public bool CacheOutput { get; set; }
        public void Dispose() { }
    }

    public sealed class BrightnessEffect : ICanvasImage, IDisposable
    {
        public ICanvasImage Source { get; set; }
        public Vector2 WhitePoint { get; set; } = Vector2.One;
        public void Dispose() { }
    }

    public sealed class PixelShaderEffect : ICanvasImage, IDisposable
    {
        readonly byte[] shaderCode;

        /// <summary>
        /// Any non-null bytes are accepted; Win2D reads the bytecode here and throws for data that
        /// is not a valid compiled pixel shader.
        /// </summary>
        public PixelShaderEffect(byte[] shaderCode)
        {
            this.shaderCode = shaderCode ?? throw new ArgumentNullException(nameof(shaderCode));
        }

        /// <summary>The stand-in devices take any shader.</summary>
        public static bool IsSupported(CanvasDevice device) => true;

        /// <summary>
        /// Takes any key and value; in Win2D only the constants the shader declares can be set, and
        /// an unknown name throws.
        /// </summary>
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        public ICanvasImage Source1 { get; set; }
        public CanvasImageInterpolation Source1Interpolation { get; set; } = CanvasImageInterpolation.Linear;
        public void Dispose() { }
    }
}
