// Stand-in for Win2D's Microsoft.Graphics.Canvas.Geometry: paths, geometries and stroke styles accept the calls
// and keep nothing to draw.
using System;
using System.Numerics;

namespace Microsoft.Graphics.Canvas.Geometry
{
    public enum CanvasFigureLoop { Open = 0, Closed = 1 }

    public enum CanvasFilledRegionDetermination { Alternate = 0, Winding = 1 }

    public enum CanvasGeometryCombine { Union = 0, Intersect = 1, Xor = 2, Exclude = 3 }

    public enum CanvasCapStyle { Flat = 0, Square = 1, Round = 2, Triangle = 3 }

    public enum CanvasDashStyle { Solid = 0, Dash = 1 }

    public sealed class CanvasPathBuilder : IDisposable
    {
        public CanvasPathBuilder(ICanvasResourceCreator resourceCreator) { }

        public void BeginFigure(Vector2 startPoint) { }
        public void BeginFigure(float x, float y) { }
        public void AddLine(Vector2 endPoint) { }
        public void AddLine(float x, float y) { }
        public void AddArc(Vector2 centerPoint, float radiusX, float radiusY, float startAngle, float sweepAngle) { }
        public void AddQuadraticBezier(Vector2 controlPoint, Vector2 endPoint) { }
        public void EndFigure(CanvasFigureLoop figureLoop) { }
        public void SetFilledRegionDetermination(CanvasFilledRegionDetermination filledRegionDetermination) { }
        public void Dispose() { }
    }

    public sealed class CanvasGeometry : IDisposable
    {
        CanvasGeometry() { }

        public static CanvasGeometry CreatePath(CanvasPathBuilder pathBuilder) => new CanvasGeometry();
        public static CanvasGeometry CreateCircle(ICanvasResourceCreator resourceCreator, float x, float y, float radius) => new CanvasGeometry();
        public static CanvasGeometry CreateCircle(ICanvasResourceCreator resourceCreator, Vector2 centerPoint, float radius) => new CanvasGeometry();
        public static CanvasGeometry CreatePolygon(ICanvasResourceCreator resourceCreator, Numerics.Vector2[] points) => new CanvasGeometry();

        public CanvasGeometry CombineWith(CanvasGeometry otherGeometry, Matrix3x2 otherGeometryTransform, CanvasGeometryCombine combine) => new CanvasGeometry();

        public void Dispose() { }
    }

    public sealed class CanvasStrokeStyle : IDisposable
    {
        public CanvasDashStyle DashStyle { get; set; }
        public CanvasCapStyle StartCap { get; set; }
        public CanvasCapStyle EndCap { get; set; }
        public void Dispose() { }
    }
}
