// Stand-in for SharpDX.DXGI (DXGI devices, surfaces, formats and result codes).
namespace SharpDX.DXGI
{
    public enum Format
    {
        B8G8R8A8_UNorm = 87,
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

    public sealed class ResultCode
    {
        public static readonly ResultDescriptor DeviceRemoved = new ResultDescriptor(unchecked((int)0x887A0005), "SharpDX.DXGI", "DXGI_ERROR_DEVICE_REMOVED", "DeviceRemoved", "The video card has been removed or its driver upgraded.");
        public static readonly ResultDescriptor DeviceReset = new ResultDescriptor(unchecked((int)0x887A0007), "SharpDX.DXGI", "DXGI_ERROR_DEVICE_RESET", "DeviceReset", "The device failed and must be recreated.");
    }
}
