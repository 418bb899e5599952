// Stand-in for SharpDX.Direct3D11 (the Direct3D 11 device and resources): keeps sizes and formats, draws nothing.
using SharpDX.Direct3D;

namespace SharpDX.Direct3D11
{
    public enum DeviceCreationFlags
    {
        None = 0,
        BgraSupport = 32,
    }

    public class Device : ComObject
    {
        public Device(DriverType driverType, DeviceCreationFlags flags, params FeatureLevel[] featureLevels)
        {
        }

        /// <summary>Answers the DXGI device of this device; any other interface fails as E_NOINTERFACE.</summary>
        public override T QueryInterface<T>()
        {
            return typeof(T) == typeof(DXGI.Device) ? (T)(ComObject)new DXGI.Device() : throw new SharpDXException(Result.NoInterface);
        }
    }

    public abstract class Resource : ComObject
    {
        /// <summary>Answers the DXGI surface of this resource; any other interface fails as E_NOINTERFACE.</summary>
        public override T QueryInterface<T>()
        {
            return typeof(T) == typeof(DXGI.Surface) ? (T)(ComObject)new DXGI.Surface(this) : throw new SharpDXException(Result.NoInterface);
        }
    }

    public struct Texture2DDescription
    {
        public int Width;
        public int Height;
        public DXGI.Format Format;
    }

    public class Texture2D : Resource
    {
        public Texture2D(Device device, Texture2DDescription description)
        {
            Description = description;
        }

        public Texture2DDescription Description { get; }
    }

    public class PixelShader : ComObject
    {
        public PixelShader(Device device, byte[] shaderBytecode)
        {
        }
    }
}
