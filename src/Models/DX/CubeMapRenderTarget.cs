/*
 * Builds a six-face cube texture that a scene is rendered into one face at a time, then sampled
 * whole through Resource as a cube map. A caller sets the viewport once with SetViewport, then for
 * each face index from 0 to 5 calls Apply and Clear before drawing that face. Depth is held one of
 * two ways, chosen once in the constructor and shared by Apply and Clear through isLevel10: a
 * six-slice depth cube with a view per face, or a single 2D depth buffer reused by every face.
 * Dispose releases all the views.
 */
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using Device = SharpDX.Direct3D11.Device;

namespace Obdera.Models.DX
{
    public class CubeMapRenderTarget : IDisposable
    {
        /// <summary>
        /// One render target view per cube face, indexed by the face number passed to Apply and
        /// Clear.
        /// </summary>
        private RenderTargetView[] target;
        /// <summary>
        /// Filled only on the feature level 10.0 path; otherwise it stays null and zbuffer is used.
        /// </summary>
        private DepthStencilView[] zbuffers;
        private readonly bool isLevel10;
        /// <summary>
        /// Filled only when isLevel10 is false; it is one face-sized buffer shared by all six
        /// faces.
        /// </summary>
        private readonly DepthStencilView zbuffer;
        private readonly Viewport viewport;

        public ShaderResourceView Resource { get; private set; }

        public CubeMapRenderTarget(Device device, int size)
        {
            // A non-positive size becomes 1, so the textures always get valid dimensions and the
            // viewport is 1x1.
            if (size <= 0)
            {
                size = 1;
            }

            viewport = new Viewport(0, 0, size, size);
            CreateRenderTarget(device, size);
            // The static call reports the default adapter's highest supported feature level; only
            // an exact 10.0 result takes the per-face depth path.
            isLevel10 = Device.GetSupportedFeatureLevel() == FeatureLevel.Level_10_0;
            if (isLevel10)
            {
                CreateZbuffer(device, size);
            }
            else
            {
                zbuffer = CreateDepthStencilView(device, size);
            }
        }

        private void CreateRenderTarget(Device device, int size)
        {
            target = new RenderTargetView[6];
            // Six array slices plus the TextureCube option make this a cube texture; slice i is
            // face i.
            var desc = new Texture2DDescription()
            {
                Width = size,
                Height = size,
                MipLevels = 1,
                ArraySize = 6,
                SampleDescription = new SampleDescription(1, 0),
                Format = Format.R8G8B8A8_UNorm,
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.TextureCube
            };

            // Each render target view covers exactly one slice; FirstArraySlice is filled in per
            // face inside the loop.
            var viewDesc = new RenderTargetViewDescription()
            {
                Format = desc.Format,
                Dimension = RenderTargetViewDimension.Texture2DArray,
                Texture2DArray = new RenderTargetViewDescription.Texture2DArrayResource()
                {
                    ArraySize = 1,
                    MipSlice = 0
                },
            };

            // MipLevels of -1 makes the cube view cover every mip level starting at
            // MostDetailedMip 0.
            var viewSrvDesc = new ShaderResourceViewDescription()
            {
                Format = desc.Format,
                Dimension = SharpDX.Direct3D.ShaderResourceViewDimension.TextureCube,
                TextureCube = new ShaderResourceViewDescription.TextureCubeResource()
                {
                    MipLevels = -1,
                    MostDetailedMip = 0
                },
            };

            // The texture wrapper is released at the end of the block; the views created from it
            // keep their own references to the resource, so the faces and Resource stay usable.
            using (var texture = new Texture2D(device, desc))
            {
                for (int i = 0; i < 6; i++)
                {
                    // For i = 2 the view starts at slice 2 and, with ArraySize 1, covers only that
                    // face.
                    viewDesc.Texture2DArray.FirstArraySlice = i;
                    target[i] = new RenderTargetView(device, texture, viewDesc);
                }

                Resource = new ShaderResourceView(device, texture, viewSrvDesc);
            }
        }

        /// <summary>
        /// Creates a six-slice depth cube matching the color cube and one depth view per slice, so
        /// each face has its own depth.
        /// </summary>
        private void CreateZbuffer(Device device, int size)
        {
            zbuffers = new DepthStencilView[6];
            var desc = new Texture2DDescription()
            {
                Width = size,
                Height = size,
                MipLevels = 1,
                ArraySize = 6,
                SampleDescription = new SampleDescription(1, 0),
                Format = Format.D16_UNorm,
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.DepthStencil,
                CpuAccessFlags =  CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.TextureCube,
            };

            var zbufferDesc = new DepthStencilViewDescription()
            {
                Format = desc.Format,
                Flags = DepthStencilViewFlags.None,
                Dimension = DepthStencilViewDimension.Texture2DArray,
                Texture2DArray = new DepthStencilViewDescription.Texture2DArrayResource()
                {
                    MipSlice = 0,
                    ArraySize = 1,
                },
            };

            using (var texture = new Texture2D(device, desc))
            {
                for (int i = 0; i < 6; i++)
                {
                    zbufferDesc.Texture2DArray.FirstArraySlice = i;
                    zbuffers[i] = new DepthStencilView(device, texture, zbufferDesc);
                }
            }
        }

        /// <summary>
        /// A single-slice depth texture the size of one face; sharing it is workable because Clear
        /// resets its depth before each face is drawn.
        /// </summary>
        private static DepthStencilView CreateDepthStencilView(Device device, int size)
        {
            var desc = new Texture2DDescription()
            {
                Width = size,
                Height = size,
                MipLevels = 1,
                ArraySize = 1,
                SampleDescription = new SampleDescription(1, 0),
                Format = Format.D16_UNorm,
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.DepthStencil,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None
            };

            var zbufferDesc = new DepthStencilViewDescription()
            {
                Format = desc.Format,
                Flags = DepthStencilViewFlags.None,
                Dimension = DepthStencilViewDimension.Texture2D,
                Texture2D = new DepthStencilViewDescription.Texture2DResource()
                {
                    MipSlice = 0
                },
            };

            using (var texture = new Texture2D(device, desc))
            {
                return new DepthStencilView(device, texture, zbufferDesc);
            }
        }

        /// <summary>
        /// Sets a viewport covering a whole face, matching the size fixed in the constructor.
        /// </summary>
        public void SetViewport(DeviceContext deviceContext)
        {
            deviceContext.Rasterizer.SetViewport(viewport);
        }

        /// <summary>
        /// Binds face i as the output; i must be between 0 and 5 because both view arrays hold six
        /// entries.
        /// </summary>
        public void Apply(DeviceContext deviceContext, int i)
        {
            if (isLevel10)
            {
                deviceContext.OutputMerger.SetTargets(zbuffers[i], target[i]);
            }
            else
            {
                deviceContext.OutputMerger.SetTargets(zbuffer, target[i]);
            }
        }

        /// <summary>
        /// Depth is cleared to 1.0, the far value, so the new face does not test against depth left
        /// by a previous face, then the face's color is cleared.
        /// </summary>
        public void Clear(DeviceContext deviceContext, int i, Color4 color)
        {
            if (isLevel10)
            {
                deviceContext.ClearDepthStencilView(zbuffers[i], DepthStencilClearFlags.Depth, 1.0f, 0);
            }
            else
            {
                deviceContext.ClearDepthStencilView(zbuffer, DepthStencilClearFlags.Depth, 1.0f, 0);
            }

            deviceContext.ClearRenderTargetView(target[i], color);
        }

        /// <summary>
        /// Освобождает неуправляемые и управляемые ресурсы, занятые классом. 
        /// </summary>
        public void Dispose()
        {
            // Setting the arrays to null makes a repeated Dispose skip their loops.
            if (target != null)
            {
                for (int i = 0; i < 6; i++)
                {
                    target[i]?.Dispose();
                }

                target = null;
            }

            if (zbuffers != null)
            {
                for (int i = 0; i < 6; i++)
                {
                    zbuffers[i]?.Dispose();
                }

                zbuffers = null;
            }

            Resource?.Dispose();
            zbuffer?.Dispose();
        }
    }
}
