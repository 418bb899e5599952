// Stand-in renderer for Win2D's Microsoft.Graphics.Canvas.Text and .UI.Xaml: text formats and layouts keep their
// settings and give estimated bounds; the image source only hands out drawing sessions; the swap chain panel
// shows a swap chain, whose presented frames the host trace counts.
using System;
using System.Linq;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;
using Windows.UI.Xaml.Controls;

namespace Microsoft.Graphics.Canvas.Text
{
    public enum CanvasWordWrapping { Wrap = 0, NoWrap = 1 }

    public sealed class CanvasTextFormat : IDisposable
    {
        public float FontSize { get; set; } = 20;
        public string FontFamily { get; set; } = "Segoe UI";
        public FontWeight FontWeight { get; set; } = new FontWeight { Weight = 400 };
        public CanvasWordWrapping WordWrapping { get; set; }
        public void Dispose() { }
    }

    public sealed class CanvasTextLayout : IDisposable
    {
        public CanvasTextLayout(ICanvasResourceCreator resourceCreator, string textString, CanvasTextFormat textFormat, float requestedWidth, float requestedHeight)
        {
            // No fonts here: an estimate of half the font size per character and 1.2 times it per line, on one line
            // per line break (no wrapping).
            var lines = textString.Split('\n');
            DrawBounds = new Rect(0, 0, lines.Max(line => line.Length) * textFormat.FontSize * 0.5, lines.Length * textFormat.FontSize * 1.2);
        }

        public Rect DrawBounds { get; }
        public void Dispose() { }
    }
}

namespace Microsoft.Graphics.Canvas.UI.Xaml
{
    public sealed class CanvasImageSource
    {
        readonly CanvasDevice device;

        public CanvasImageSource(ICanvasResourceCreator resourceCreator, float width, float height, float dpi)
        {
            device = resourceCreator.Device;
        }

        public CanvasDrawingSession CreateDrawingSession(Color clearColor) => new CanvasDrawingSession(device);
    }

    public sealed class CanvasSwapChainPanel : SwapChainPanel
    {
        CanvasSwapChain swapChain;

        public CanvasSwapChain SwapChain
        {
            get { return swapChain; }
            set
            {
                swapChain = value;
                Frames = value?.Frames;
            }
        }
    }
}
