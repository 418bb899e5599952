/*
 * Draws a row of lamp-like horizontal strokes per frequency band into a Direct3D 11 texture
 * through Direct2D. The constructor creates a Direct2D device context from the Direct3D device,
 * wraps the texture as that context's bitmap target and caches its size. Draw then clears the
 * target to black and, for each band, strokes three rounded lines whose thickness and opacity grow
 * with the band value. Dispose releases the bitmap, context and stroke style.
 */
using System;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Direct2D1;
using Device = SharpDX.Direct3D11.Device;
using D2DDevice = SharpDX.Direct2D1.Device;

namespace Obdera.Models.Visualizations.Tunnel
{
    public class LampsRenderer : IDisposable
    {
        private SharpDX.Direct2D1.DeviceContext d2dContext;
        private Image target;

        private int textureWidth;
        private int textureHeight;

        readonly Color[] lampColors;
        readonly StrokeStyle strokeStyle;

        public bool IsCustomLampColor { get; set; }
        public Color CustomLampColor { get; set; }

        public LampsRenderer(Device d3dDevice, Texture2D texture)
        {
            // The intermediate DXGI and Direct2D devices are only needed to create the context, so
            // the using blocks release them once it exists.
            using (var dxgiDevice = d3dDevice.QueryInterface<SharpDX.DXGI.Device>())
            using (var device = new D2DDevice(dxgiDevice))
                d2dContext = new SharpDX.Direct2D1.DeviceContext(device, DeviceContextOptions.None);          

            // Upadate texture 
            UpdateResources(texture);

            // Band i uses entry i mod 16, so band 16 reuses the first color, pure red.
            lampColors = new Color[]
            {
                new Color(255, 0  , 0  ),
                new Color(255, 128, 0  ),
                new Color(255, 0  , 128),
                new Color(255, 128, 128),

                new Color(0  , 255, 0  ),
                new Color(128, 255, 0  ),
                new Color(0  , 255, 128),
                new Color(128, 255, 128),

                new Color(0  , 0  , 255),
                new Color(0  , 128, 255),
                new Color(128, 0  , 255),
                new Color(128, 128, 255),

                new Color(255, 255, 0  ),
                new Color(255, 0  , 255),
                new Color(0  , 255, 255),
                new Color(255, 255, 255)
            };

            // Reads the factory from target, so UpdateResources must run before this line; round
            // caps give each stroke half-circle ends.
            strokeStyle = new StrokeStyle(target.Factory, new StrokeStyleProperties()
            {
                EndCap = CapStyle.Round,
                StartCap = CapStyle.Round
            });
        }

        public void Draw(double[] frequencies)
        {
            try
            {
                d2dContext.BeginDraw();

                // draw the back
                RectangleF rect = new RectangleF(0, 0, textureWidth, textureHeight);
                using (var brush = new SolidColorBrush(d2dContext, new Color4(0f, 0f, 0f, 1f)))
                    d2dContext.FillRectangle(rect, brush);

                // Despite the name, this is one eighth of the width and serves as each line's
                // half-length. For example, width 800 gives 100, so each line is 200 pixels long.
                float quaterWidth = textureWidth / 8.0f;
                // Rows split the full height evenly; for example, height 600 with 20 bands gives
                // 30 pixels per row.
                float bandHeight = (float)textureHeight / frequencies.Length;

                for (int i = 0; i < frequencies.Length; i++)
                {
                    // Stroke thickness is the row height scaled by the band value; with a 30-pixel
                    // row, a value of 0.5 gives a 15-pixel line.
                    float deltaWidth = bandHeight * (float)frequencies[i];

                    Color brushColor = IsCustomLampColor ? CustomLampColor : lampColors[i % lampColors.Length];
                    // Centers the stroke vertically in its row; for example, row 2 at 30 pixels
                    // gives y = 75.
                    float y = i * bandHeight + bandHeight / 2;

                    // Alpha is the band value times 20, so quiet bands fade out; for example, 0.02
                    // gives alpha 0.4.
                    using (var brush = new SolidColorBrush(d2dContext, (Color4)new Color(brushColor.R / 255.0f, brushColor.G / 255.0f, brushColor.B / 255.0f, (float)frequencies[i] * 20)))
                    {
                        // With width 800 the three centers are 112.5, about 379.2 and about 645.8,
                        // each a third of the width apart.
                        float x = quaterWidth + (quaterWidth / 8.0f);
                        for (int l = 0; l < 3; l++)
                        {
                            d2dContext.DrawLine(
                                new Vector2(x - quaterWidth, y),
                                new Vector2(x + quaterWidth, y),
                                brush,
                                deltaWidth,
                                strokeStyle
                            );

                            x += textureWidth / 3.0f;
                        }
                    }
                }

                // Direct2D reports device loss such as RecreateTarget from EndDraw, which the
                // handler below swallows so that the frame is simply skipped.
                d2dContext.EndDraw();
            }
            catch (SharpDXException ex)
            {
                // Lost or reset device errors are ignored
                if (ex.ResultCode == SharpDX.Direct2D1.ResultCode.RecreateTarget || ex.ResultCode == SharpDX.DXGI.ResultCode.DeviceRemoved || ex.ResultCode == SharpDX.DXGI.ResultCode.DeviceReset)
                {
                }
                else
                    throw;
            }
        }

        private void UpdateResources(Texture2D texture)
        {
            Utilities.Dispose(ref target);

            var properties = new BitmapProperties1(new PixelFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm, SharpDX.Direct2D1.AlphaMode.Premultiplied),
                    96, 96, BitmapOptions.CannotDraw | BitmapOptions.Target);

            using (var surface = texture.QueryInterface<Surface>())
                target = new Bitmap1(d2dContext, surface, properties);

            d2dContext.Target = target;

            // Cached for Draw, which sizes the background and the bands from these values.
            textureWidth = texture.Description.Width;
            textureHeight = texture.Description.Height;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases everything whether or not disposing is true, freeing the bitmap before the
        /// context it was created on.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Utilities.Dispose(ref target);
            Utilities.Dispose(ref d2dContext);
            strokeStyle.Dispose();
        }
    }
}
