using System;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Windows.UI.Xaml.Controls;
using Device = SharpDX.Direct3D11.Device;

namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Base for the Direct3D 11 visualizations: the device and its context live from Start to Stop;
    /// the swap chain on the SwapChainPanel, its back buffer and render target view are rebuilt
    /// at each size.
    /// </summary>
    public abstract class Visualization3D : VisualizationBase
    {
        protected Device2 device;
        protected DeviceContext deviceContext;
        protected Texture2D backBufferTexture;
        protected RenderTargetView renderTargetView;
        private SwapChain1 swapChain;

        protected SwapChain1 SwapChain
        {
            get { return this.swapChain; }
        }

        /// <summary>
        /// Creates the device on the first call. A new swap chain replaces the old one rather than
        /// resizing it, because the custom background still holds the old back buffer until its
        /// UpdateResources runs after this.
        /// </summary>
        protected override void InitSwapChain(float width, float height)
        {
            this.Width = Math.Max(width, 1);
            this.Height = Math.Max(height, 1);

            if (this.device == null)
            {
                using (var defaultDevice = new Device(DriverType.Hardware, DeviceCreationFlags.BgraSupport))
                {
                    this.device = defaultDevice.QueryInterface<Device2>();
                }

                this.deviceContext = this.device.ImmediateContext;
                this.SwapChainPanel = this.SwapChainPanel ?? new SwapChainPanel();
            }

            this.ClearSwapChain();

            var description = new SwapChainDescription1
            {
                Width = (int)Math.Ceiling(this.Width),
                Height = (int)Math.Ceiling(this.Height),
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = Usage.RenderTargetOutput,
                BufferCount = 2,
                Scaling = Scaling.Stretch,
                SwapEffect = SwapEffect.FlipSequential
            };

            using (var factory = new Factory2())
            {
                this.swapChain = new SwapChain1(factory, this.device, ref description);
            }

            using (var panelNative = new ISwapChainPanelNative(this.SwapChainPanel))
            {
                panelNative.SwapChain = this.swapChain;
            }

            this.backBufferTexture = Texture2D.FromSwapChain<Texture2D>(this.swapChain, 0);
            this.renderTargetView = new RenderTargetView(this.device, this.backBufferTexture);
        }

        private void ClearSwapChain()
        {
            Utilities.Dispose(ref this.renderTargetView);
            Utilities.Dispose(ref this.backBufferTexture);
            Utilities.Dispose(ref this.swapChain);
        }

        protected void TryPresent()
        {
            this.TryPresent(syncInterval, PresentFlags.None, new PresentParameters());
        }

        /// <summary>
        /// A removed or reset device only loses this frame.
        /// </summary>
        protected void TryPresent(int syncInterval, PresentFlags flags, PresentParameters parameters)
        {
            try
            {
                this.swapChain.Present(syncInterval, flags, parameters);
            }
            catch (SharpDXException e) when (e.ResultCode == ResultCode.DeviceRemoved || e.ResultCode == ResultCode.DeviceReset)
            {
            }
        }

        /// <summary>
        /// Ends the ticks, then releases the swap chain, the context and the device; a draw still
        /// queued finds the context null.
        /// </summary>
        public override void Stop()
        {
            base.Stop();
            this.ClearSwapChain();
            Utilities.Dispose(ref this.deviceContext);
            Utilities.Dispose(ref this.device);
        }
    }
}
