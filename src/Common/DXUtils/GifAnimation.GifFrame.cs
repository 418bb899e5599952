using System;

using SharpDX;
using SharpDX.Direct2D1;

namespace Obdera.Common.DXUtils
{
    public partial class GifAnimation
    {
        /// <summary>
        /// 影像框
        /// </summary>
        private class GifFrame : IDisposable
        {
            /// <summary>
            /// 構造子
            /// </summary>
            /// <param name="image">影像</param>
            /// <param name="delay">延遲</param>
            /// <param name="offset">偏移</param>
            /// <param name="disposal">處置方式</param>
            public GifFrame(SharpDX.Direct2D1.Bitmap image, ushort delay, Size2 offset, byte disposal)
            {
                // The instance takes over the bitmap and releases it in Dispose.
                this.image = image;
                this.delay = delay;
                this.offset = offset;
                this.disposal = disposal;
            }

            /// <summary>
            /// 影像
            /// </summary>
            public SharpDX.Direct2D1.Bitmap image;

            /// <summary>
            /// 延遲
            /// </summary>
            public ushort delay;

            /// <summary>
            /// 偏移
            /// </summary>
            public Size2 offset;

            /// <summary>
            /// 處置，0為不指定處置方式。1為將影像保留在原位。2為將影像處置為純背景色。3為回復到處置前的狀態。4至7為保留，目前不指定使用方式
            /// </summary>
            public byte disposal;

            /// <summary>
            /// 釋放記憶體
            /// </summary>
            public void Dispose()
            {
                // Suppressing finalization keeps the garbage collector from finalizing a frame
                // that has already been released.
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// 釋放記憶體
            /// </summary>
            public void Dispose(bool disposing)
            {
                // The image is released whatever the value of disposing, and the field is left
                // null, so a second call does nothing.
                SharpDX.Utilities.Dispose(ref image);
            }
        }
    }
}
