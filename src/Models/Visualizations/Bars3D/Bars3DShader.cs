/*
 * Loads the compiled vertex shader and two pixel shader variants for the 3D bars, builds the
 * vertex input layout from the vertex shader's bytecode, and allocates three constant buffers that
 * callers fill through the exposed properties. Apply binds all of these to a device context before
 * drawing. ApplyPixelShader then switches only the pixel shader between the specular and flat
 * variants and leaves the other bindings in place. Dispose releases every GPU object the
 * constructor created.
 */
namespace Obdera.Models.Visualizations.Bars3D;

using System;
using Obdera.Common.DXUtils;
using Obdera.Models.Visualizations.Bars3D.ConstantBuffers;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;

public class Bars3DShader : IDisposable
{
  private Buffer perObjectBuffer; //0
  private Buffer perFrameBuffer;  //1
  private Buffer perMaterialBuffer; //2
  private VertexShader vertexShader;
  private PixelShader pixelShader;
  /// <summary>
  /// Bound instead of pixelShader whenever the caller passes isSpecularEnabled as false.
  /// </summary>
  private PixelShader pixelFlatShader;
  private InputLayout vertexLayout;

  public Buffer PerObjectBuffer => this.perObjectBuffer;

  public Buffer PerFrameBuffer => this.perFrameBuffer;

  public Buffer PerMaterialBuffer => this.perMaterialBuffer;

  public Bars3DShader(Device2 device)
  {
    var vertexShaderByteCode = Tools.ReadData("Visual-resources/Bars3D/Vertex.fxo");
    this.vertexShader = new VertexShader(device, vertexShaderByteCode);

    // The offsets assume tightly packed fields, all read from vertex buffer slot 0: position in
    // bytes 0–11, the normal in 12–23 and the packed 8-bit RGBA color in 24–27.
    var inputElements = new[]
    {
      new InputElement("SV_Position", 0, Format.R32G32B32_Float, 0, 0),
      new InputElement("NORMAL", 0, Format.R32G32B32_Float, 12, 0),
      new InputElement("COLOR", 0, Format.R8G8B8A8_UNorm, 24, 0)
    };

    // Direct3D checks the layout against the input signature in this bytecode, so it has to be
    // built from the vertex shader bytes.
    this.vertexLayout = new InputLayout(device, vertexShaderByteCode, inputElements);
    this.pixelShader = Tools.LoadPixelShader(device, "Visual-resources/Bars3D/Pixel.fxo");
    this.pixelFlatShader = Tools.LoadPixelShader(device, "Visual-resources/Bars3D/PixelFlat.fxo");

    // With default usage and no CPU access, these buffers cannot be mapped and are written with
    // UpdateSubresource. Direct3D also rejects a constant buffer whose size is not a multiple of
    // 16 bytes, so each struct must be padded to that size.
    this.perObjectBuffer = new(
      device,
      Utilities.SizeOf<PerObject>(),
      ResourceUsage.Default,
      BindFlags.ConstantBuffer,
      CpuAccessFlags.None,
      ResourceOptionFlags.None,
      0);

    this.perFrameBuffer = new(
      device,
      Utilities.SizeOf<PerFrame>(),
      ResourceUsage.Default,
      BindFlags.ConstantBuffer,
      CpuAccessFlags.None,
      ResourceOptionFlags.None,
      0);

    this.perMaterialBuffer = new(
      device,
      Utilities.SizeOf<PerMaterial>(),
      ResourceUsage.Default,
      BindFlags.ConstantBuffer,
      CpuAccessFlags.None,
      ResourceOptionFlags.None,
      0);
  }

  public void Apply(DeviceContext deviceContext, bool isSpecularEnabled)
  {
    deviceContext.InputAssembler.InputLayout = this.vertexLayout;

    deviceContext.VertexShader.SetConstantBuffer(0, this.perObjectBuffer);
    deviceContext.VertexShader.SetConstantBuffer(1, this.perFrameBuffer);
    deviceContext.VertexShader.SetConstantBuffer(2, this.perMaterialBuffer);
    deviceContext.VertexShader.Set(this.vertexShader);

    // Slot 0 is left off the pixel stage, so per-object data reaches only the vertex shader.
    deviceContext.PixelShader.SetConstantBuffer(1, this.perFrameBuffer);
    deviceContext.PixelShader.SetConstantBuffer(2, this.perMaterialBuffer);
    deviceContext.PixelShader.Set(isSpecularEnabled ? this.pixelShader : this.pixelFlatShader);
  }

  public void ApplyPixelShader(DeviceContext deviceContext, bool isSpecularEnabled)
  {
    deviceContext.PixelShader.Set(isSpecularEnabled ? this.pixelShader : this.pixelFlatShader);
  }

  public void Dispose()
  {
    this.Dispose(true);
    GC.SuppressFinalize(this);
  }

  private void Dispose(bool disposing)
  {
    Utilities.Dispose(ref this.perFrameBuffer);
    Utilities.Dispose(ref this.perObjectBuffer);
    Utilities.Dispose(ref this.perMaterialBuffer);
    Utilities.Dispose(ref this.pixelShader);
    Utilities.Dispose(ref this.pixelFlatShader);
    Utilities.Dispose(ref this.vertexLayout);
    Utilities.Dispose(ref this.vertexShader);
  }
}
