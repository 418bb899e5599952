// Stand-in for SharpDX.DXGI (DXGI devices, swap chains, surfaces, formats and result codes): a swap chain keeps
// its size and format, reports to the host trace and presents nothing.
using System;
using Windows.UI.Xaml.Controls;

namespace SharpDX.DXGI
{
    public enum Format
    {
        R32G32B32A32_Float = 2,
        R32G32B32_Float = 6,
        R32G32_Float = 16,
        R8G8B8A8_UNorm = 28,
        R32_Float = 41,
        R32_UInt = 42,
        R24G8_Typeless = 44,
        D24_UNorm_S8_UInt = 45,
        R24_UNorm_X8_Typeless = 46,
        D16_UNorm = 55,
        B8G8R8A8_UNorm = 87,
        Unknown = 0,
        BC1_UNorm = 71,
        BC2_UNorm = 74,
        BC3_UNorm = 77,
    }

    [Flags]
    public enum PresentFlags
    {
        None = 0,
    }

    public enum SwapEffect
    {
        FlipSequential = 3,
    }

    public enum Scaling
    {
        Stretch = 0,
    }

    [Flags]
    public enum Usage
    {
        RenderTargetOutput = 32,
    }

    public struct SampleDescription
    {
        public int Count;
        public int Quality;

        public SampleDescription(int count, int quality)
        {
            Count = count;
            Quality = quality;
        }
    }

    public struct PresentParameters
    {
    }

    public struct SwapChainDescription
    {
        public SampleDescription SampleDescription;
    }

    public struct SwapChainDescription1
    {
        public int Width;
        public int Height;
        public Format Format;
        public SampleDescription SampleDescription;
        public Usage Usage;
        public int BufferCount;
        public Scaling Scaling;
        public SwapEffect SwapEffect;
    }

    public class Device : ComObject
    {
        internal Device()
        {
        }
    }

    public class Surface : ComObject
    {
        internal Surface(Direct3D11.Resource resource)
        {
            Texture = resource as Direct3D11.Texture2D;
        }

        /// <summary>The texture this surface views: its description gives the surface size and format.</summary>
        internal Direct3D11.Texture2D Texture { get; }
    }

    public class Factory2 : ComObject
    {
    }

    public class SwapChain : ComObject
    {
        private protected SwapChain()
        {
        }

        public SwapChainDescription Description { get; private protected set; }

        internal virtual Direct3D11.Texture2D GetBackBuffer(int index)
        {
            throw new SharpDXException(Result.NoInterface);
        }
    }

    public class SwapChain1 : SwapChain
    {
        private readonly SwapChainDescription1 description;

        /// <summary>A swap chain for composition (shown on a SwapChainPanel); a size of zero is refused, as DXGI does.</summary>
        public SwapChain1(Factory2 factory, ComObject device, ref SwapChainDescription1 description)
        {
            if (description.Width <= 0 || description.Height <= 0 || description.BufferCount < 2)
                throw new SharpDXException(Result.InvalidArg);
            this.description = description;
            Description = new SwapChainDescription { SampleDescription = description.SampleDescription };
            Counter = new FrameCounter("DirectX", description.Width, description.Height);
        }

        internal FrameCounter Counter { get; }

        internal override Direct3D11.Texture2D GetBackBuffer(int index)
        {
            return new Direct3D11.Texture2D(null, new Direct3D11.Texture2DDescription
            {
                Width = description.Width,
                Height = description.Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = description.Format,
                SampleDescription = description.SampleDescription,
                BindFlags = Direct3D11.BindFlags.RenderTarget,
            });
        }

        public Result Present(int syncInterval, PresentFlags flags, PresentParameters presentParameters)
        {
            if (IsDisposed)
                throw new ObjectDisposedException(nameof(SwapChain1));
            Counter.Present();
            return Result.Ok;
        }

        protected override void Dispose(bool disposing)
        {
            Counter.Close();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The native side of a SwapChainPanel. On the device it is got from the panel through COM
    /// (ComObject.QueryInterface&lt;ISwapChainPanelNative&gt;(panel)), which does not run here, so it wraps the panel.
    /// </summary>
    public class ISwapChainPanelNative : ComObject
    {
        private readonly SwapChainPanel panel;

        public ISwapChainPanelNative(SwapChainPanel panel)
        {
            this.panel = panel;
        }

        /// <summary>Shows the swap chain on the panel: the panel's frames are the swap chain's.</summary>
        public SwapChain SwapChain
        {
            set { panel.Frames = (value as SwapChain1)?.Counter; }
        }
    }

    public sealed class ResultCode
    {
        public static readonly ResultDescriptor DeviceRemoved = new ResultDescriptor(unchecked((int)0x887A0005), "SharpDX.DXGI", "DXGI_ERROR_DEVICE_REMOVED", "DeviceRemoved", "The video card has been removed or its driver upgraded.");
        public static readonly ResultDescriptor DeviceReset = new ResultDescriptor(unchecked((int)0x887A0007), "SharpDX.DXGI", "DXGI_ERROR_DEVICE_RESET", "DeviceReset", "The device failed and must be recreated.");
    }
}
