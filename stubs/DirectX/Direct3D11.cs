// Stand-in for SharpDX.Direct3D11 (the Direct3D 11 device, context and resources): keeps sizes and formats,
// gives mapped buffers writable memory of their size, draws nothing.
using System;
using System.Runtime.CompilerServices;
using SharpDX.Direct3D;

namespace SharpDX.Direct3D11
{
    [Flags]
    public enum DeviceCreationFlags
    {
        None = 0,
        BgraSupport = 32,
    }

    [Flags]
    public enum BindFlags
    {
        None = 0,
        VertexBuffer = 1,
        IndexBuffer = 2,
        ConstantBuffer = 4,
        ShaderResource = 8,
        RenderTarget = 32,
        DepthStencil = 64,
    }

    public enum ResourceUsage
    {
        Default = 0,
        Immutable = 1,
        Dynamic = 2,
    }

    [Flags]
    public enum CpuAccessFlags
    {
        None = 0,
        Write = 65536,
    }

    [Flags]
    public enum ResourceOptionFlags
    {
        None = 0,
        TextureCube = 4,
    }

    public enum MapMode
    {
        WriteDiscard = 4,
    }

    [Flags]
    public enum MapFlags
    {
        None = 0,
    }

    [Flags]
    public enum DepthStencilClearFlags
    {
        Depth = 1,
    }

    public enum DepthStencilViewDimension
    {
        Texture2D = 3,
        Texture2DArray = 4,
        Texture2DMultisampled = 5,
    }

    [Flags]
    public enum DepthStencilViewFlags
    {
        None = 0,
    }

    public enum RenderTargetViewDimension
    {
        Texture2DArray = 5,
    }

    public enum BlendOperation
    {
        Add = 1,
    }

    public enum BlendOption
    {
        One = 2,
        SourceColor = 3,
        SourceAlpha = 5,
        InverseSourceAlpha = 6,
    }

    public enum Comparison
    {
        LessEqual = 4,
    }

    public enum DepthWriteMask
    {
        All = 1,
    }

    public enum CullMode
    {
        None = 1,
        Back = 3,
    }

    public enum Filter
    {
        MinMagMipPoint = 0,
        MinMagMipLinear = 21,
    }

    public enum TextureAddressMode
    {
        Wrap = 1,
        Mirror = 2,
    }

    public enum InputClassification
    {
        PerVertexData = 0,
    }

    public class Device : ComObject
    {
        public Device(DriverType driverType, DeviceCreationFlags flags, params FeatureLevel[] featureLevels)
        {
            ImmediateContext = new DeviceContext(this);
        }

        /// <summary>Another interface on the same device: it shares the immediate context.</summary>
        private protected Device(Device device)
        {
            ImmediateContext = device.ImmediateContext;
        }

        public DeviceContext ImmediateContext { get; }

        /// <summary>The feature level a hardware device reports here.</summary>
        public static FeatureLevel GetSupportedFeatureLevel()
        {
            return FeatureLevel.Level_11_1;
        }

        /// <summary>Answers the DXGI device or the Device2 interface of this device; any other fails as E_NOINTERFACE.</summary>
        public override T QueryInterface<T>()
        {
            if (typeof(T) == typeof(DXGI.Device))
                return (T)(ComObject)new DXGI.Device();
            if (typeof(T) == typeof(Device2))
                return (T)(ComObject)new Device2(this);
            throw new SharpDXException(Result.NoInterface);
        }
    }

    public class Device2 : Device
    {
        internal Device2(Device device)
            : base(device)
        {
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

    public struct BufferDescription
    {
        public int SizeInBytes;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CpuAccessFlags;
        public ResourceOptionFlags OptionFlags;
        public int StructureByteStride;
    }

    public class Buffer : Resource
    {
        private IntPtr memory;

        /// <summary>A constant buffer whose size is not a multiple of 16 bytes is refused, as Direct3D 11 does.</summary>
        public Buffer(Device device, BufferDescription description)
        {
            if (description.SizeInBytes <= 0 || ((description.BindFlags & BindFlags.ConstantBuffer) != 0 && description.SizeInBytes % 16 != 0))
                throw new SharpDXException(Result.InvalidArg);
            Description = description;
            memory = Utilities.AllocateClearedMemory(description.SizeInBytes);
        }

        public Buffer(Device device, int sizeInBytes, ResourceUsage usage, BindFlags bindFlags, CpuAccessFlags accessFlags, ResourceOptionFlags optionFlags, int structureByteStride)
            : this(device, new BufferDescription { SizeInBytes = sizeInBytes, Usage = usage, BindFlags = bindFlags, CpuAccessFlags = accessFlags, OptionFlags = optionFlags, StructureByteStride = structureByteStride })
        {
        }

        public BufferDescription Description { get; }

        /// <summary>The buffer's contents: as many bytes as its size.</summary>
        internal IntPtr Memory => memory;

        public static Buffer Create<T>(Device device, BindFlags bindFlags, T[] data) where T : struct
        {
            return Create(device, data, new BufferDescription { BindFlags = bindFlags, SizeInBytes = Utilities.SizeOf(data) });
        }

        public static Buffer Create<T>(Device device, T[] data, BufferDescription description) where T : struct
        {
            if (description.SizeInBytes == 0)
                description.SizeInBytes = Utilities.SizeOf(data);
            var buffer = new Buffer(device, description);
            Utilities.Write(buffer.memory, data, 0, Math.Min(data.Length, description.SizeInBytes / Utilities.SizeOf<T>()));
            return buffer;
        }

        protected override void Dispose(bool disposing)
        {
            if (memory != IntPtr.Zero)
            {
                Utilities.FreeMemory(memory);
                memory = IntPtr.Zero;
            }
            base.Dispose(disposing);
        }
    }

    public struct Texture2DDescription
    {
        public int Width;
        public int Height;
        public int MipLevels;
        public int ArraySize;
        public DXGI.Format Format;
        public DXGI.SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CpuAccessFlags;
        public ResourceOptionFlags OptionFlags;
    }

    public class Texture2D : Resource
    {
        /// <summary>A texture of no size is refused, as Direct3D 11 does; the initial data is not kept.</summary>
        public Texture2D(Device device, Texture2DDescription description, params DataRectangle[] data)
        {
            if (description.Width <= 0 || description.Height <= 0)
                throw new SharpDXException(Result.InvalidArg);
            Description = description;
        }

        public Texture2D(Device device, Texture2DDescription description, DataBox[] data)
            : this(device, description)
        {
        }

        public Texture2DDescription Description { get; }

        /// <summary>The swap chain's back buffer with the given index.</summary>
        public static T FromSwapChain<T>(DXGI.SwapChain swapChain, int index) where T : Texture2D
        {
            return (T)swapChain.GetBackBuffer(index);
        }
    }

    public abstract class ResourceView : ComObject
    {
        private protected ResourceView(Resource resource)
        {
            Resource = resource ?? throw new SharpDXException(Result.InvalidArg);
        }

        public Resource Resource { get; }
    }

    public struct RenderTargetViewDescription
    {
        public struct Texture2DArrayResource
        {
            public int MipSlice;
            public int FirstArraySlice;
            public int ArraySize;
        }

        public DXGI.Format Format;
        public RenderTargetViewDimension Dimension;
        public Texture2DArrayResource Texture2DArray;
    }

    public class RenderTargetView : ResourceView
    {
        public RenderTargetView(Device device, Resource resource)
            : base(resource)
        {
        }

        public RenderTargetView(Device device, Resource resource, RenderTargetViewDescription description)
            : base(resource)
        {
        }
    }

    public struct DepthStencilViewDescription
    {
        public struct Texture2DResource
        {
            public int MipSlice;
        }

        public struct Texture2DArrayResource
        {
            public int MipSlice;
            public int FirstArraySlice;
            public int ArraySize;
        }

        public DXGI.Format Format;
        public DepthStencilViewDimension Dimension;
        public DepthStencilViewFlags Flags;
        public Texture2DResource Texture2D;
        public Texture2DArrayResource Texture2DArray;
    }

    public class DepthStencilView : ResourceView
    {
        public DepthStencilView(Device device, Resource resource)
            : base(resource)
        {
        }

        public DepthStencilView(Device device, Resource resource, DepthStencilViewDescription description)
            : base(resource)
        {
        }
    }

    public struct ShaderResourceViewDescription
    {
        public struct Texture2DResource
        {
            public int MostDetailedMip;
            public int MipLevels;
        }

        public struct TextureCubeResource
        {
            public int MostDetailedMip;
            public int MipLevels;
        }

        public DXGI.Format Format;
        public ShaderResourceViewDimension Dimension;
        public Texture2DResource Texture2D;
        public TextureCubeResource TextureCube;
    }

    public class ShaderResourceView : ResourceView
    {
        public ShaderResourceView(Device device, Resource resource)
            : base(resource)
        {
        }

        public ShaderResourceView(Device device, Resource resource, ShaderResourceViewDescription description)
            : base(resource)
        {
        }
    }

    public class VertexShader : ComObject
    {
        public VertexShader(Device device, byte[] shaderBytecode)
        {
        }
    }

    public class PixelShader : ComObject
    {
        public PixelShader(Device device, byte[] shaderBytecode)
        {
        }
    }

    public struct InputElement
    {
        public string SemanticName;
        public int SemanticIndex;
        public DXGI.Format Format;
        public int Slot;
        public int AlignedByteOffset;
        public InputClassification Classification;
        public int InstanceDataStepRate;

        public InputElement(string name, int index, DXGI.Format format, int offset, int slot)
        {
            SemanticName = name;
            SemanticIndex = index;
            Format = format;
            AlignedByteOffset = offset;
            Slot = slot;
            Classification = InputClassification.PerVertexData;
            InstanceDataStepRate = 0;
        }
    }

    public class InputLayout : ComObject
    {
        public InputLayout(Device device, byte[] shaderBytecode, InputElement[] elements)
        {
            Elements = elements;
        }

        internal InputElement[] Elements { get; }
    }

    public struct VertexBufferBinding
    {
        public Buffer Buffer;
        public int Stride;
        public int Offset;

        public VertexBufferBinding(Buffer buffer, int stride, int offset)
        {
            Buffer = buffer;
            Stride = stride;
            Offset = offset;
        }
    }

    public struct RenderTargetBlendDescription
    {
        public bool IsBlendEnabled;
        public BlendOption SourceBlend;
        public BlendOption DestinationBlend;
        public BlendOperation BlendOperation;
    }

    public class BlendStateDescription
    {
        public RenderTargetBlendDescription[] RenderTarget { get; } = new RenderTargetBlendDescription[8];

        public static BlendStateDescription Default()
        {
            return new BlendStateDescription();
        }
    }

    public class BlendState : ComObject
    {
        public BlendState(Device device, BlendStateDescription description)
        {
        }
    }

    public struct DepthStencilStateDescription
    {
        public bool IsDepthEnabled;
        public DepthWriteMask DepthWriteMask;
        public Comparison DepthComparison;
        public bool IsStencilEnabled;

        public static DepthStencilStateDescription Default()
        {
            return new DepthStencilStateDescription { IsDepthEnabled = true, DepthWriteMask = DepthWriteMask.All };
        }
    }

    public class DepthStencilState : ComObject
    {
        public DepthStencilState(Device device, DepthStencilStateDescription description)
        {
        }
    }

    public struct RasterizerStateDescription
    {
        public CullMode CullMode;

        public static RasterizerStateDescription Default()
        {
            return new RasterizerStateDescription { CullMode = CullMode.Back };
        }
    }

    public class RasterizerState : ComObject
    {
        public RasterizerState(Device device, RasterizerStateDescription description)
        {
        }
    }

    public struct SamplerStateDescription
    {
        public Filter Filter;
        public TextureAddressMode AddressU;
        public TextureAddressMode AddressV;
        public TextureAddressMode AddressW;
        public float MinimumLod;
        public float MaximumLod;
    }

    public class SamplerState : ComObject
    {
        public SamplerState(Device device, SamplerStateDescription description)
        {
        }
    }

    public class InputAssemblerStage
    {
        public InputLayout InputLayout { get; set; }

        public PrimitiveTopology PrimitiveTopology { get; set; }

        public void SetVertexBuffers(int slot, VertexBufferBinding binding)
        {
        }

        public void SetIndexBuffer(Buffer buffer, DXGI.Format format, int offset)
        {
        }
    }

    public class CommonShaderStage<T> where T : ComObject
    {
        public void Set(T shader)
        {
        }

        public void SetConstantBuffer(int slot, Buffer buffer)
        {
        }

        public void SetShaderResource(int slot, ShaderResourceView view)
        {
        }

        public void SetSampler(int slot, SamplerState sampler)
        {
        }
    }

    public class VertexShaderStage : CommonShaderStage<VertexShader>
    {
    }

    public class PixelShaderStage : CommonShaderStage<PixelShader>
    {
    }

    public class RasterizerStage
    {
        public RasterizerState State { get; set; }

        public void SetViewport(ViewportF viewport)
        {
        }

        public void SetViewport(float x, float y, float width, float height, float minZ = 0f, float maxZ = 1f)
        {
        }
    }

    public class OutputMergerStage
    {
        public DepthStencilState DepthStencilState { get; set; }

        public void SetTargets(RenderTargetView renderTargetView)
        {
        }

        public void SetTargets(DepthStencilView depthStencilView, RenderTargetView renderTargetView)
        {
        }

        public void SetBlendState(BlendState blendState, Color4? blendFactor = null, int sampleMask = -1)
        {
        }
    }

    public class DeviceContext : ComObject
    {
        internal DeviceContext(Device device)
        {
        }

        public InputAssemblerStage InputAssembler { get; } = new InputAssemblerStage();

        public VertexShaderStage VertexShader { get; } = new VertexShaderStage();

        public PixelShaderStage PixelShader { get; } = new PixelShaderStage();

        public RasterizerStage Rasterizer { get; } = new RasterizerStage();

        public OutputMergerStage OutputMerger { get; } = new OutputMergerStage();

        public void ClearDepthStencilView(DepthStencilView depthStencilView, DepthStencilClearFlags clearFlags, float depth, byte stencil)
        {
        }

        public void ClearRenderTargetView(RenderTargetView renderTargetView, Color4 color)
        {
        }

        public void Draw(int vertexCount, int startVertexLocation)
        {
        }

        public void DrawIndexed(int indexCount, int startIndexLocation, int baseVertexLocation)
        {
        }

        /// <summary>Maps a buffer: the stream writes into its memory, as many bytes as the buffer holds.</summary>
        public DataBox MapSubresource(Resource resource, MapMode mode, MapFlags flags, out DataStream stream)
        {
            var buffer = resource as Buffer ?? throw new SharpDXException(Result.InvalidArg);
            stream = new DataStream(buffer.Memory, buffer.Description.SizeInBytes, true, true);
            return new DataBox(buffer.Memory, buffer.Description.SizeInBytes, buffer.Description.SizeInBytes);
        }

        public void UnmapSubresource(Resource resource, int subresource)
        {
        }

        /// <summary>Copies the value into a buffer, at most as many bytes as the buffer holds.</summary>
        public unsafe void UpdateSubresource<T>(ref T data, Resource resource, int subresource = 0, int rowPitch = 0, int depthPitch = 0) where T : struct
        {
            if (resource is Buffer buffer)
                Utilities.CopyMemory(buffer.Memory, (IntPtr)Unsafe.AsPointer(ref data), Math.Min(Utilities.SizeOf<T>(), buffer.Description.SizeInBytes));
        }
    }
}
