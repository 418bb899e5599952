using System;
using System.IO;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Windows.ApplicationModel;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;

namespace Obdera.Models.DX.Skybox
{
    /// <summary>
    /// A sky drawn around the camera from a cube map in a .dds file: the app's own (a path
    /// relative to the install folder) or one the user picked (a full path). When the file cannot
    /// be read as a cube map, TextureView stays null.
    /// </summary>
    public class Skybox : IDisposable
    {
        private const int vertex_count = 36;

        private SkyboxShader shader;
        private Buffer vertexBuffer;

        public ShaderResourceView TextureView { get; private set; }

        public Skybox(Device device, string fileName)
        {
            shader = new SkyboxShader(device);
            vertexBuffer = Buffer.Create(device, BindFlags.VertexBuffer, CreateVertices());
            TextureView = LoadCubeMap(device, fileName);
        }

        /// <summary>
        /// A cube of side 2 around the origin whose faces wind clockwise seen from inside, so the
        /// default back-face culling keeps them for a camera within.
        /// </summary>
        private static Vector3[] CreateVertices()
        {
            var vertices = new Vector3[vertex_count];
            var sides = new[] { Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ };
            var ups = new[] { Vector3.UnitY, Vector3.UnitY, -Vector3.UnitZ, Vector3.UnitZ, Vector3.UnitY, Vector3.UnitY };
            var k = 0;

            for (int i = 0; i < sides.Length; i++)
            {
                // Looking along the side from inside, right is the facing normal (-side) × up.
                var right = Vector3.Cross(-sides[i], ups[i]);
                var topLeft = sides[i] - right + ups[i];
                var topRight = sides[i] + right + ups[i];
                var bottomRight = sides[i] + right - ups[i];
                var bottomLeft = sides[i] - right - ups[i];

                foreach (var corner in new[] { topLeft, topRight, bottomRight, bottomRight, bottomLeft, topLeft })
                {
                    vertices[k++] = corner;
                }
            }

            return vertices;
        }

        /// <summary>
        /// Draws the sky with the cube map at pixel slot 0.
        /// </summary>
        public void Render(DeviceContext deviceContext, Matrix worldViewProjection)
        {
            deviceContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            deviceContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(vertexBuffer, Utilities.SizeOf<Vector3>(), 0));

            var perObject = new SkyboxPerObject { WorldViewProjection = Matrix.Transpose(worldViewProjection) };
            deviceContext.UpdateSubresource(ref perObject, shader.PerObjectBuffer);
            shader.Apply(deviceContext);
            deviceContext.PixelShader.SetShaderResource(0, TextureView);

            deviceContext.Draw(vertex_count, 0);
        }

        /// <summary>
        /// Reads a cube map of six faces with their mip levels: 32-bit RGBA or BGRA, or BC1 to BC3
        /// (DXT1, DXT3, DXT5), with or without the DX10 header. Anything else gives null.
        /// </summary>
        private static ShaderResourceView LoadCubeMap(Device device, string fileName)
        {
            try
            {
                var data = File.ReadAllBytes(Path.Combine(Package.Current.InstalledLocation.Path, fileName));
                // "DDS ", then the 124-byte header.
                if (data.Length < 128 || BitConverter.ToUInt32(data, 0) != 0x20534444 || BitConverter.ToInt32(data, 4) != 124)
                {
                    return null;
                }

                int height = BitConverter.ToInt32(data, 12);
                int width = BitConverter.ToInt32(data, 16);
                int mipLevels = Math.Max(1, BitConverter.ToInt32(data, 28));
                int offset = 128;
                Format format;
                bool isCube;

                if ((BitConverter.ToUInt32(data, 80) & 0x4) != 0 && BitConverter.ToUInt32(data, 84) == 0x30315844) // "DX10"
                {
                    // DX10 header: format, dimension, flags (TEXTURECUBE = 4), array size.
                    if (data.Length < 148)
                    {
                        return null;
                    }
                    format = (Format)BitConverter.ToInt32(data, 128);
                    isCube = (BitConverter.ToUInt32(data, 136) & 0x4) != 0 && BitConverter.ToInt32(data, 140) == 1;
                    offset = 148;
                }
                else
                {
                    format = ReadLegacyFormat(data);
                    // DDSCAPS2_CUBEMAP with all six faces.
                    isCube = (BitConverter.ToUInt32(data, 112) & 0xFE00) == 0xFE00;
                }

                int blockBytes = BlockBytes(format);
                if (!isCube || blockBytes == 0 || width <= 0 || height <= 0)
                {
                    return null;
                }

                var boxes = new DataBox[6 * mipLevels];
                var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
                try
                {
                    for (int face = 0; face < 6; face++)
                    {
                        for (int mip = 0; mip < mipLevels; mip++)
                        {
                            int w = Math.Max(1, width >> mip), h = Math.Max(1, height >> mip);
                            // Compressed formats store rows of 4×4 blocks; 32-bit ones rows of pixels.
                            int rowPitch = blockBytes == 4 ? w * 4 : Math.Max(1, (w + 3) / 4) * blockBytes;
                            int rows = blockBytes == 4 ? h : Math.Max(1, (h + 3) / 4);
                            if (offset + rowPitch * rows > data.Length)
                            {
                                return null;
                            }
                            boxes[face * mipLevels + mip] = new DataBox(handle.AddrOfPinnedObject() + offset, rowPitch, rowPitch * rows);
                            offset += rowPitch * rows;
                        }
                    }

                    var description = new Texture2DDescription
                    {
                        Width = width,
                        Height = height,
                        MipLevels = mipLevels,
                        ArraySize = 6,
                        Format = format,
                        SampleDescription = new SampleDescription(1, 0),
                        Usage = ResourceUsage.Immutable,
                        BindFlags = BindFlags.ShaderResource,
                        CpuAccessFlags = CpuAccessFlags.None,
                        OptionFlags = ResourceOptionFlags.TextureCube
                    };

                    using (var texture = new Texture2D(device, description, boxes))
                    {
                        return new ShaderResourceView(device, texture, new ShaderResourceViewDescription
                        {
                            Format = format,
                            Dimension = ShaderResourceViewDimension.TextureCube,
                            TextureCube = new ShaderResourceViewDescription.TextureCubeResource { MipLevels = mipLevels, MostDetailedMip = 0 }
                        });
                    }
                }
                finally
                {
                    handle.Free();
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is SharpDXException)
            {
                return null;
            }
        }

        /// <summary>
        /// The format of a header without the DX10 extension, or Unknown.
        /// </summary>
        private static Format ReadLegacyFormat(byte[] data)
        {
            uint flags = BitConverter.ToUInt32(data, 80);
            if ((flags & 0x4) != 0)
            {
                switch (BitConverter.ToUInt32(data, 84))
                {
                    case 0x31545844: return Format.BC1_UNorm; // "DXT1"
                    case 0x33545844: return Format.BC2_UNorm; // "DXT3"
                    case 0x35545844: return Format.BC3_UNorm; // "DXT5"
                }
            }
            else if ((flags & 0x40) != 0 && BitConverter.ToInt32(data, 88) == 32)
            {
                // The red mask tells RGBA from BGRA.
                switch (BitConverter.ToUInt32(data, 92))
                {
                    case 0x000000FF: return Format.R8G8B8A8_UNorm;
                    case 0x00FF0000: return Format.B8G8R8A8_UNorm;
                }
            }
            return Format.Unknown;
        }

        /// <summary>
        /// Bytes per pixel of the 32-bit formats (4) or per 4×4 block of the compressed ones; 0
        /// for a format the skybox does not read.
        /// </summary>
        private static int BlockBytes(Format format)
        {
            switch (format)
            {
                case Format.R8G8B8A8_UNorm:
                case Format.B8G8R8A8_UNorm:
                    return 4;
                case Format.BC1_UNorm:
                    return 8;
                case Format.BC2_UNorm:
                case Format.BC3_UNorm:
                    return 16;
                default:
                    return 0;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            TextureView?.Dispose();
            TextureView = null;
            Utilities.Dispose(ref vertexBuffer);
            Utilities.Dispose(ref shader);
        }
    }
}
