using System;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.UI.Xaml;

namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Base for the Win2D visualizations: a swap chain shown on its own panel, drawn in device-independent pixels
    /// (Width by Height). The device outlives resizes, so resources made on it in Start stay valid.
    /// </summary>
    public abstract class Visualization2D : VisualizationBase
    {
        private CanvasDevice hardwareDevice;
        private CanvasDevice softwareDevice;

        protected enum RenderMode
        {
            Hardware,
            Software,
            Disabled
        }

        protected CanvasSwapChain SwapChain { get; private set; }

        protected override void InitSwapChain(float width, float height)
        {
            this.InitSwapChain(width, height, this.SwapChain != null && this.SwapChain.Device == this.softwareDevice);
        }

        /// <summary>
        /// Creates the swap chain on the hardware or the software device, or resizes it when it is already on that
        /// device. Sizes stay at least one pixel: the window reports zero until its first layout.
        /// </summary>
        protected void InitSwapChain(float width, float height, bool useSoftware)
        {
            if (this.IsStopped) return;
            this.Width = Math.Max(1, width);
            this.Height = Math.Max(1, height);
            var device = useSoftware
                ? this.softwareDevice ?? (this.softwareDevice = new CanvasDevice(true))
                : this.hardwareDevice ?? (this.hardwareDevice = new CanvasDevice());
            if (this.SwapChain == null || this.SwapChain.Device != device)
            {
                this.SwapChain?.Dispose();
                this.SwapChain = new CanvasSwapChain(device, this.Width, this.Height, 96);
            }
            else
            {
                this.SwapChain.ResizeBuffers(this.Width, this.Height);
            }

            if (!(this.SwapChainPanel is CanvasSwapChainPanel panel))
            {
                this.SwapChainPanel = panel = new CanvasSwapChainPanel();
            }
            panel.SwapChain = this.SwapChain;
        }

        /// <summary>
        /// Moves to the software device when the hardware one cannot run custom pixel shaders, and disables the
        /// shader when neither can.
        /// </summary>
        protected RenderMode DetermineRenderMode(PixelShaderEffect shader)
        {
            if (PixelShaderEffect.IsSupported(this.SwapChain.Device))
            {
                return this.SwapChain.Device == this.softwareDevice ? RenderMode.Software : RenderMode.Hardware;
            }
            this.InitSwapChain(this.Width, this.Height, true);
            return PixelShaderEffect.IsSupported(this.SwapChain.Device) ? RenderMode.Software : RenderMode.Disabled;
        }

        /// <summary>
        /// Runs a draw on the UI thread. A draw queued before Stop does nothing once stopped. When the device is
        /// lost, the devices are dropped and Start builds the swap chain and every resource again on new ones.
        /// </summary>
        protected void HandleDeviceLost(Action draw)
        {
            if (this.IsStopped) return;
            try
            {
                draw();
            }
            catch (ObjectDisposedException) when (this.IsStopped)
            {
            }
            catch (Exception e) when (this.SwapChain != null && this.SwapChain.Device.IsDeviceLost(e.HResult))
            {
                this.hardwareDevice = null;
                this.softwareDevice = null;
                this.Start(this.Width, this.Height);
            }
        }

        /// <summary>
        /// Ends the ticks, then releases the swap chain and the devices.
        /// </summary>
        public override void Stop()
        {
            base.Stop();
            this.SwapChain?.Dispose();
            this.hardwareDevice?.Dispose();
            this.softwareDevice?.Dispose();
        }
    }
}
