/*
 * Loads a numbered series of image files into shader resource views, one per index, sharing a
 * single imaging factory for all loads.
 */
using Obdera.Common.DXUtils;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.WIC;
using System;
using System.Globalization;

namespace Obdera.Models.DX
{
    public class TexturePack : IDisposable
    {
        public ShaderResourceView[] Views { get; }

        public TexturePack(Device device, int count, string pathTemplate)
        {
            Views = new ShaderResourceView[count];
            using (var bitmapFactory = new ImagingFactory2())
            {
                for (int i = 0; i < Views.Length; i++)
                {
                    // The index passed to the template is 1-based; a template of "tex{0}.png" with
                    // i = 0 gives "tex1.png", formatted with the invariant culture.
                    string path = string.Format(CultureInfo.InvariantCulture, pathTemplate, i + 1);
                    // The bitmap and texture wrappers are released after each view is made; the
                    // view keeps its own reference to the texture.
                    using (var bitmap = TextureLoader.LoadBitmap(bitmapFactory, path))
                    using (var texture = TextureLoader.CreateTexture2DFromBitmap(device, bitmap))
                    {
                        Views[i] = new ShaderResourceView(device, texture);
                    }
                }
            }
        }

        public void Dispose()
        {
            for (int i = 0; i < Views.Length; i++)
            {
                // Each slot is released and set to null, while the array itself keeps its length.
                Utilities.Dispose(ref Views[i]);
            }
        }
    }
}
