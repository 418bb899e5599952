/*
 * Animates 150 drifting, growing spots and draws them as a blurred glow. Update either
 * reinitializes a spot flagged for it or moves it, grows it, fades it and turns its wobble angles.
 * Render draws every spot, mirrored left to right, into an offscreen black buffer, then blurs that
 * buffer onto the caller's session with additive blending. A spot is flagged after a resize, after
 * it fades out, or when it leaves the area or grows past the maximum radius, so Update must run
 * between renders for flagged spots to come back.
 */
using Obdera.Common;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using System;
using Windows.UI;

namespace Obdera.Models.Visualizations.Eclipse
{
    public class Spots
    {
        /// <summary>
        /// Sideways wobble: Angle advances by Rotation on each update, and drawing offsets the spot
        /// by sin(Angle) * Width.
        /// </summary>
        private struct SpotShift
        {
            public float Angle;
            public float Rotation;
            public float Width;

            public void Init(float scale)
            {
                Angle = Utilities.RandomBetween(0.0f, SharpDX.MathUtil.TwoPi);
                // Next(2) * 2 - 1 gives -1 or 1, so the spin direction is random and the step is
                // 0.02 to 0.04 radians per update.
                Rotation = Utilities.RandomBetween(0.02f, 0.04f) * (Utilities.Random.Next(2) * 2 - 1);
                // With scale 10.8 (a shorter side of 1080), the amplitude is 10.8 to 64.8.
                Width = Utilities.RandomBetween(scale, scale * 6.0f);
            }
        }

        private struct Spot
        {
            public float X;
            public float Y;
            public float Radius;

            public float SpeedX;
            public float SpeedY;
            public float SpeedRadius;

            public float Opacity;

            public SpotShift ShiftX;
            public SpotShift ShiftY;

            public bool NeedInit;

            public void Init(float screenWidth, float screenHeight, float scale)
            {
                X = Utilities.RandomBetween(0.0f, screenWidth);
                Y = Utilities.RandomBetween(0.0f, screenHeight);
                Radius = Utilities.RandomBetween(scale * 0.45f, scale * 0.85f);

                SpeedX = Utilities.RandomBetween(0.0f, scale * 0.2f);
                // A spot in the left half moves left and one in the right half moves right, so
                // spots drift away from the centre.
                if (X < screenWidth / 2) SpeedX = -SpeedX;

                SpeedY = Utilities.RandomBetween(0.0f, scale * 0.2f);
                if (Y < screenHeight / 2) SpeedY = -SpeedY;

                // Radius is multiplied by 1 + SpeedRadius * speedCoef on each update, so growth is
                // geometric.
                SpeedRadius = Utilities.RandomBetween(scale * 0.00005f, scale * 0.00010f);

                ShiftX.Init(scale);
                ShiftY.Init(scale);

                Opacity = 0;
                NeedInit = false;
            }

            public void Update(float speedCoef, float maxRadius)
            {
                // At speedCoef 1, fading from 0 to 0.45 takes about 29 updates.
                const float opacityStep = 1.0f / 64.0f;

                X += SpeedX * speedCoef;
                Y += SpeedY * speedCoef;

                Radius *= 1 + SpeedRadius * speedCoef;

                // The spot fades in while below 0.6 of maxRadius, holds between 0.6 and 0.85, and
                // fades out above 0.85.
                if (Radius < maxRadius * 0.6f && Opacity < 0.45)
                {
                    Opacity += opacityStep * speedCoef;
                }
                else if (Radius > maxRadius * 0.85f && Opacity > 0.0f)
                {
                    Opacity -= opacityStep * speedCoef;
                    if (Opacity < 0) NeedInit = true;
                }

                // The wobble turns at a fixed rate and ignores speedCoef.
                ShiftX.Angle += ShiftX.Rotation;
                ShiftY.Angle += ShiftY.Rotation;
            }
        }

        private readonly Spot[] spots;

        private float width;
        private float height;
        private float scale;
        private float maxRadius;

        private const int spotCount = 150;

        public Spots(float width, float height)
        {
            spots = new Spot[spotCount];

            // Flags every spot, so the first Update initializes them all.
            UpdateSize(width, height);
        }

        public void UpdateSize(float w, float h)
        {
            width = w;
            height = h;

            scale = CalculateScale();

            maxRadius = scale * 2.8f;

            for (int i = 0; i < spots.Length; i++)
            {
                spots[i].NeedInit = true;
            }
        }

        private float CalculateScale()
        {
            // For 1920x1080, scale = 10.8 and maxRadius = 30.24.
            return Math.Min(width, height) / 100;
        }

        public void Update(float speed)
        {
            // A speed of 0 gives 1, and a speed of 0.01 doubles movement and fading.
            var speedCoef = 
                1 + speed * 100;

            for (int i = 0; i < spots.Length; i++)
            {
                if (spots[i].NeedInit)
                    spots[i].Init(width, height, scale);
                else
                    spots[i].Update(speedCoef, maxRadius);
            }
        }

        public void Render(CanvasDrawingSession ds, float speed)
        {
            // A new buffer is made on each render at the current size.
            using (var buffer = new CanvasRenderTarget(ds.Device, width, height, 96))
            {
                using (var bufferDs = buffer.CreateDrawingSession())
                {
                    RenderSpots(bufferDs);
                }

                var oldBlend = ds.Blend;
                // With additive blending the black background adds nothing and the white spots
                // brighten what is underneath.
                ds.Blend = CanvasBlend.Add;

                using (var blurEffect = new GaussianBlurEffect())
                {
                    blurEffect.Source = buffer;
                    // With scale 10.8 and speed 0 the blur is 1.62; it grows with speed up to a
                    // cap of 250.
                    var blurAmount = 0.15f * scale + speed * 4 * scale;
                    blurEffect.BlurAmount = Math.Min(blurAmount, 250);
                    blurEffect.Optimization = EffectOptimization.Speed;

                    ds.DrawImage(blurEffect);
                }

                // Restoring the blend keeps the caller's later drawing unaffected.
                ds.Blend = oldBlend;
            }
        }

        private void RenderSpots(CanvasDrawingSession ds)
        {
            ds.FillRectangle(0, 0, width, height, Colors.Black);

            var fillColor = Colors.White;

            for (int i = 0; i < spots.Length; i++)
            {
                var spotX = spots[i].X + (float)(Math.Sin(spots[i].ShiftX.Angle) * spots[i].ShiftX.Width);
                var spotY = spots[i].Y + (float)(Math.Sin(spots[i].ShiftY.Angle) * spots[i].ShiftY.Width);

                var radiusHalf = spots[i].Radius / 2;
                // Spots more than half a radius outside the area, or larger than maxRadius, are
                // flagged and not drawn.
                if (spotX < -radiusHalf || spotY < -radiusHalf || spotX > width + radiusHalf || spotY > height + radiusHalf || spots[i].Radius > maxRadius)
                {
                    spots[i].NeedInit = true;
                    continue;
                }

                if (spots[i].NeedInit)
                    continue;

                // An opacity of 0.45 gives alpha 114.
                fillColor.A = (byte)(spots[i].Opacity * 255);

                ds.FillCircle(spotX, spotY, spots[i].Radius, fillColor);
                // The mirrored copy makes the image symmetric about the vertical centre line.
                ds.FillCircle(width - spotX, spotY, spots[i].Radius, fillColor);
            }
        }
    }
}
