/*
 * Loads skybox textures and steps the 3D particle system that drives several visualizations.
 * WriteDds builds small DDS files in a per-test folder, also used as STUB_APPDATA, so Skybox can
 * be shown to read a packaged cube map and a user one, and to end with a null TextureView rather
 * than throw for a missing, empty, non-DDS, non-cube or truncated file. UpdateAfter moves
 * LastUpdateTime back before each Update, so the particle tests set elapsed time exactly and can
 * check batching by TimeBetweenEmissions, movement, lifetime and bounds.
 */
using System;
using System.IO;
using System.Linq;
using Obdera.Models.DX.Skybox;
using Obdera.Models.Visualizations.Sparkles;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Xunit;
using Device = SharpDX.Direct3D11.Device;

namespace Obdera.Tests
{
    /// <summary>
    /// The particle system of Sparkles, Stars, Oil and Nebula, and the skybox of Pillars.
    /// </summary>
    [Collection("env")]
    public class SkyboxAndSparklesTests
    {
        private readonly string folder;

        public SkyboxAndSparklesTests()
        {
            folder = Path.Combine(Path.GetTempPath(), "obdera-tests", Guid.NewGuid().ToString("N"));
            // Created, not only named, because WriteDds and the PNG copy write files into it.
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("STUB_APPDATA", folder);
        }

        /// <summary>
        /// A 4×4 .dds with one mip level: a DXT1 cube map with the DX10 header, or a plain 2D one.
        /// </summary>
        private string WriteDds(string name, bool cube, int dataBytes)
        {
            // 148 bytes are a 4-byte magic, the 124-byte header and the 20-byte DX10 extension;
            // height and width 4 go at 12 and 16, one mip level at 28.
            var header = new byte[148];
            BitConverter.GetBytes(0x20534444).CopyTo(header, 0);
            BitConverter.GetBytes(124).CopyTo(header, 4);
            BitConverter.GetBytes(4).CopyTo(header, 12);
            BitConverter.GetBytes(4).CopyTo(header, 16);
            BitConverter.GetBytes(1).CopyTo(header, 28);
            BitConverter.GetBytes(0x4).CopyTo(header, 80);
            BitConverter.GetBytes(0x30315844).CopyTo(header, 84);
            // The DX10 part names BC1, where a 4 × 4 texel block takes 8 bytes, so one face at one
            // mip level is 8 bytes.
            BitConverter.GetBytes((int)Format.BC1_UNorm).CopyTo(header, 128);
            // The misc flag at 136 marks a cube; its 6 faces need 6 × 8 bytes, so 5 × 8 is one
            // face short.
            BitConverter.GetBytes(cube ? 0x4 : 0).CopyTo(header, 136);
            BitConverter.GetBytes(1).CopyTo(header, 140);
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, header.Concat(new byte[dataBytes]).ToArray());
            return path;
        }

        [Fact]
        public void SkyboxLoadsTheAppsAndAUsersDdsAndNoTextureFromAFileItCannotRead()
        {
            var device = new Device(DriverType.Hardware, DeviceCreationFlags.BgraSupport);

            using (var app = new Skybox(device, "Visual-resources/Pillars/Skybox.dds"))
            {
                // The packaged file comes back as 6 array slices in B8G8R8A8.
                var texture = (Texture2D)app.TextureView.Resource;
                Assert.Equal(6, texture.Description.ArraySize);
                Assert.Equal(Format.B8G8R8A8_UNorm, texture.Description.Format);
            }
            using (var user = new Skybox(device, WriteDds("sky.dds", true, 6 * 8)))
            {
                var texture = (Texture2D)user.TextureView.Resource;
                // A BC1 user file keeps its compressed format and is flagged as a cube.
                Assert.Equal(ResourceOptionFlags.TextureCube, texture.Description.OptionFlags);
                Assert.Equal(Format.BC1_UNorm, texture.Description.Format);
            }

            // PNG bytes under a .dds name, so the extension alone does not make a file readable.
            File.WriteAllBytes(Path.Combine(folder, "picture.dds"), File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Visual-resources/Cube/tex1.png")));
            var unreadable = new[]
            {
                Path.Combine(folder, "missing.dds"),
                "",
                Path.Combine(folder, "picture.dds"),
                WriteDds("flat.dds", false, 8),
                WriteDds("short.dds", true, 5 * 8)
            };
            foreach (var fileName in unreadable)
            {
                using (var skybox = new Skybox(device, fileName))
                {
                    // Each bad file gives a Skybox with no view instead of an exception, and it is
                    // still disposed.
                    Assert.Null(skybox.TextureView);
                }
            }
        }

        /// <summary>
        /// Runs one Update as if <paramref name="seconds"/> had passed since the previous one.
        /// </summary>
        private static void UpdateAfter(ParticleSystem system, double seconds)
        {
            // Update measures elapsed time from LastUpdateTime, so moving it back by 0.3 makes the
            // next Update see about 0.3 s.
            system.LastUpdateTime = DateTime.Now - TimeSpan.FromSeconds(seconds);
            system.Update();
        }

        [Fact]
        public void ParticlesAreEmittedInBatchesAndRetiredWhenTheirLifeEnds()
        {
            var system = new ParticleSystem();
            // No Radius, so particles start exactly at Position; each range has equal min and max,
            // so lifetime, speed and batch size are fixed.
            system.Emitters.Add(new Emitter
            {
                Position = new Vector3(1, 2, 3),
                Direction = Vector3.UnitX,
                TimeBetweenEmissions = 0.5f,
                MinLifetime = 1, MaxLifetime = 1,
                MinInitialSpeed = 2, MaxInitialSpeed = 2,
                MinParticleNumber = 3, MaxParticleNumber = 3
            });

            // 0.3 s is short of the 0.5 s period, so nothing is emitted yet.
            UpdateAfter(system, 0.3);
            Assert.Empty(system.Particles);

            // 0.3 + 0.3 s: one period gathered, one batch emitted at the emitter.
            UpdateAfter(system, 0.3);
            Assert.Equal(3, system.Particles.Count);
            Assert.All(system.Particles, p => Assert.Equal(new Vector3(1, 2, 3), p.Position));
            var first = system.Particles.ToList();

            // The first batch moves 2 units/s along the direction and is still alive.
            UpdateAfter(system, 0.25);
            // X starts at 1 and moves 2 × 0.25 = 0.5 along UnitX.
            Assert.All(first, p => Assert.Equal(1.5f, p.Position.X, 2));
            Assert.Equal(3, system.Particles.Count);

            // 1.1 s later the first batch has outlived its second; two new batches took its place.
            UpdateAfter(system, 1.1);
            // The first batch has lived 0.25 + 1.1 = 1.35 s, past its 1 s lifetime; two more 0.5 s
            // periods have gathered since it, hence 2 × 3 = 6.
            Assert.Equal(6, system.Particles.Count);
            Assert.Empty(system.Particles.Intersect(first));
        }

        [Fact]
        public void ParticlesLeavingTheBoundsAreRetiredAndZeroDirectionIsRandom()
        {
            // Bounds are open in X and Y and run from −1 to 10 in Z, so only Z can take a particle
            // out.
            var system = new ParticleSystem
            {
                Bounds = new BoundingBox(new Vector3(float.NegativeInfinity, float.NegativeInfinity, -1), new Vector3(float.PositiveInfinity, float.PositiveInfinity, 10)),
                UseBounds = true,
                TexIndexCount = 1
            };
            // Spread over ±5 in X and Y at Z 0, flying at 10 units/s towards −Z.
            system.Emitters.Add(new Emitter
            {
                Radius = new Vector3(5, 5, 0),
                Direction = -Vector3.UnitZ,
                TimeBetweenEmissions = 1,
                MinLifetime = 100, MaxLifetime = 100,
                MinInitialSpeed = 10, MaxInitialSpeed = 10,
                MinParticleNumber = 20, MaxParticleNumber = 20
            });
            // The second emitter sets no direction or speed; its particles stay put, as the last
            // check expects.
            system.Emitters.Add(new Emitter
            {
                TimeBetweenEmissions = 1,
                MinLifetime = 100, MaxLifetime = 100,
                MinParticleNumber = 20, MaxParticleNumber = 20
            });

            UpdateAfter(system, 1);
            Assert.Equal(40, system.Particles.Count);
            // With TexIndexCount 1 the only texture index is 0.
            Assert.All(system.Particles, p => Assert.Equal(0, p.TexId));
            Assert.All(system.Particles.Take(20), p => Assert.True(Math.Abs(p.Position.X) <= 5 && Math.Abs(p.Position.Y) <= 5 && p.Position.Z == 0));
            // A zero Direction gets a random unit vector per particle, so each has length 1 and
            // they are not all equal.
            Assert.All(system.Particles.Skip(20), p => Assert.Equal(1, p.Direction.Length(), 3));
            Assert.True(system.Particles.Skip(20).Select(p => p.Direction).Distinct().Count() > 1);

            // The first emitter's particles fly 5 units towards -Z, out of the bounds; the still ones stay.
            var still = system.Particles.Skip(20).ToList();
            system.Emitters.Clear();
            // 0.5 s at 10 units/s takes the first 20 from Z 0 to −5, below −1; with the emitters
            // cleared no new particles come.
            UpdateAfter(system, 0.5);
            Assert.Equal(still, system.Particles);
        }
    }
}
