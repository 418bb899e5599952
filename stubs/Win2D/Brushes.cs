// Stand-in for Win2D's Microsoft.Graphics.Canvas.Brushes: brushes keep their settings and paint nothing.
using System.Numerics;
using Windows.Foundation;
using Windows.UI;

namespace Microsoft.Graphics.Canvas.Brushes
{
    public interface ICanvasBrush : System.IDisposable { }

    public struct CanvasGradientStop
    {
        public float Position;
        public Color Color;
    }

    public sealed class CanvasSolidColorBrush : ICanvasBrush
    {
        public CanvasSolidColorBrush(ICanvasResourceCreator resourceCreator, Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
        public void Dispose() { }
    }

    public sealed class CanvasLinearGradientBrush : ICanvasBrush
    {
        public CanvasLinearGradientBrush(ICanvasResourceCreator resourceCreator, Color startColor, Color endColor)
            : this(resourceCreator, new[] { new CanvasGradientStop { Color = startColor, Position = 0 }, new CanvasGradientStop { Color = endColor, Position = 1 } }) { }

        public CanvasLinearGradientBrush(ICanvasResourceCreator resourceCreator, CanvasGradientStop[] gradientStops)
        {
            Stops = (CanvasGradientStop[])gradientStops.Clone();
        }

        public CanvasGradientStop[] Stops { get; }
        public Vector2 StartPoint { get; set; }
        public Vector2 EndPoint { get; set; }
        public void Dispose() { }
    }

    public sealed class CanvasRadialGradientBrush : ICanvasBrush
    {
        public CanvasRadialGradientBrush(ICanvasResourceCreator resourceCreator, Color startColor, Color endColor)
            : this(resourceCreator, new[] { new CanvasGradientStop { Color = startColor, Position = 0 }, new CanvasGradientStop { Color = endColor, Position = 1 } }) { }

        public CanvasRadialGradientBrush(ICanvasResourceCreator resourceCreator, CanvasGradientStop[] gradientStops)
        {
            Stops = (CanvasGradientStop[])gradientStops.Clone();
        }

        public CanvasGradientStop[] Stops { get; }
        public Vector2 Center { get; set; }
        public float RadiusX { get; set; }
        public float RadiusY { get; set; }
        public float Opacity { get; set; } = 1;
        public void Dispose() { }
    }

    public sealed class CanvasImageBrush : ICanvasBrush
    {
        public CanvasImageBrush(ICanvasResourceCreator resourceCreator, ICanvasImage image)
        {
            Image = image;
        }

        public ICanvasImage Image { get; set; }
        public CanvasEdgeBehavior ExtendX { get; set; }
        public CanvasEdgeBehavior ExtendY { get; set; }
        public CanvasImageInterpolation Interpolation { get; set; }
        public Rect? SourceRectangle { get; set; }
        public void Dispose() { }
    }
}
