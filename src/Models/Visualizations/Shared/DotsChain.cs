/*
 * Animates 128 dots that ease toward a target pattern centered in a width × height area. The
 * constructor picks a random pattern type from 0 to 5 and builds both CurrentDots and targetDots
 * from it. CalculatePositions, called per frame, moves each dot part of the way toward its target.
 * Every 20 seconds it switches the target to a different pattern. SizeChanged rebuilds only the
 * target. Every generator returns exactly 128 points, and the index-by-index easing relies on that
 * count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Obdera.Models.Visualizations.Shared
{
	public class DotsChain
	{
		private IList<Vector2> targetDots;
		private DateTime dotsChangedTime;
		/// <summary>
		/// Pattern index from 0 to 5 that InitDots maps to a generator.
		/// </summary>
		private byte dotsType;
		/// <summary>
		/// Seconds between pattern switches, measured against dotsChangedTime.
		/// </summary>
		private const double changeDotsPeriod = 20;
		private const int dotsTypeCount = 6;
		private float Width;
		private float Height;
		private Vector2 center;

		public IList<Vector2> CurrentDots { get; private set; }

		public DotsChain(float width, float height)
		{
			Width = width;
			Height = height;
			center = new Vector2(width / 2, height / 2);
			// Next(6) gives 0 to 5, one value per generator in InitDots.
			dotsType = (byte)Common.Utilities.Random.Next(dotsTypeCount);
			CurrentDots = InitDots();
			targetDots = InitDots();
			dotsChangedTime = DateTime.Now;
		}

		public void SizeChanged(float width, float height)
		{
			Width = width;
			Height = height;
			center = new Vector2(width / 2, height / 2);
			// Current dots keep their positions and glide into the resized layout over the
			// following frames.
			targetDots = InitDots();
		}

		public void CalculatePositions()
		{
			// Calculating dots position
			for (var i = 0; i < CurrentDots.Count; i++)
			{
				// Each frame closes 1/25 of the remaining gap, so the approach slows as the dot
				// nears its target. Once both step components drop below 1/16, the dot snaps onto
				// the target. For example, a gap of 1 gives a step of 0.04, so the dot snaps.
				var step = (targetDots[i] - CurrentDots[i]) / 25.0f;
				if (Math.Abs(step.X) < 1 / 16.0 && Math.Abs(step.Y) < 1 / 16.0)
				{
					CurrentDots[i] = targetDots[i];
				}
				else
				{
					CurrentDots[i] += step;
				}
			}

			// Checking if dots pattern changed
			if ((DateTime.Now - dotsChangedTime).TotalSeconds >= changeDotsPeriod)
			{
				dotsChangedTime = DateTime.Now;
				// Next(5) gives 0 to 4. If it equals the current type it becomes newType + 1, so
				// the new type always differs from the old one and stays within 0 to 5.
				var newType = (byte)Common.Utilities.Random.Next(dotsTypeCount - 1);
				dotsType = dotsType != newType ? newType : dotsType = (byte) (newType + 1);
				targetDots = InitDots();
			}
		}

		/// <summary>
		/// Types 1 to 5 choose their generators; 0 and any other value fall back to InitDots0.
		/// </summary>
		protected IList<Vector2> InitDots()
		{
			switch (dotsType)
			{
				case 1: return InitDots1();
				case 2: return InitDots2();
				case 3: return InitDots3();
				case 4: return InitHeartDots();
				case 5: return InitDots5();
				default: return InitDots0();
			}
		}

		/// <summary>
		/// Makes 16 rings spaced min(Width, Height) / 32 apart, with 8 spokes 45° apart. For 800 ×
		/// 600 the spacing is 18.75 and the outer ring is 300, half the shorter side.
		/// </summary>
		private IList<Vector2> InitDots0()
		{
			var result = new List<Vector2>();
			for (var i = 1; i <= 16; i++)
			{
				var radius = i * Math.Min(Width, Height) / 32;
				for (var j = 0; j < 8; j ++)
				{
					var angle = j * Math.PI / 4;
					var pointX = center.X + radius * (float)Math.Cos(angle);
					var pointY = center.Y + radius * (float)Math.Sin(angle);
					result.Add(new Vector2(pointX, pointY));
				}
			}
			return result;
		}

		/// <summary>
		/// Makes 32 radii spaced min / 64 apart along 4 axes at 0°, 90°, 180° and 270°, forming a
		/// plus shape.
		/// </summary>
		private IList<Vector2> InitDots1()
		{
			var result = new List<Vector2>();
			for (var i = 1; i <= 32; i++)
			{
				var radius = i * Math.Min(Width, Height) / 64;
				for (var j = 0; j < 4; j++)
				{
					var angle = j * Math.PI / 2;
					var pointX = center.X + radius * (float) Math.Cos(angle);
					var pointY = center.Y + radius * (float)Math.Sin(angle);
					result.Add(new Vector2(pointX, pointY));
				}
			}
			return result;
		}

		/// <summary>
		/// x follows sin(j·π/4) and y follows sin(j·3π/8), scaled by i/16 of Width and Height
		/// respectively. When i = 0, all 16 dots of that layer sit on the center.
		/// </summary>
		private IList<Vector2> InitDots2()
		{
			var result = new List<Vector2>();
			for (var i = 0; i < 8; i ++)
			{
				for (var j = 0; j < 16; j ++)
				{
					var pointX = center.X + i * Width / 16 * (float)Math.Sin(Math.PI / 4 * j);
					var pointY = center.Y + i * Height / 16 * (float)Math.Sin(Math.PI * 3 / 8 * j);
					result.Add(new Vector2(pointX, pointY));
				}
			}
			return result;
		}

		/// <summary>
		/// Even j uses the full radius and odd j uses half of it, across 16 directions 22.5° apart,
		/// which makes a star with 8 points.
		/// </summary>
		private IList<Vector2> InitDots3()
		{
			var result = new List<Vector2>();
			for (var i = 1; i <= 8; i ++)
			{
				var radius = (float) (i * Math.Min(Width, Height) / 16.0);
				for (var j = 0; j < 16; j ++)
				{
					var thisRadius = j%2 == 0 ? radius : radius/2;
					var angle = j * Math.PI / 8;
					var pointX = center.X + thisRadius * (float) Math.Cos(angle);
					var pointY = center.Y + thisRadius * (float) Math.Sin(angle);
					result.Add(new Vector2(pointX, pointY));
				}
			}
			return result;
		}

		/// <summary>
		/// Samples the heart curve at 16 angles for 8 nested sizes. The largest multiplier is 8·min
		/// / 256, so the widest x of 16 reaches min / 2. y is subtracted so the heart stands
		/// upright on screen, and it is shifted up by Height / 16.
		/// </summary>
		private IList<Vector2> InitHeartDots()
		{
			var result = new List<Vector2>();
			//Heart algorithm: x = 16*sin(t)^3, y = 13*cos(t) - 5*cos(2t) - 2*cos(3t) - cos(4t)
			for (var i = 1; i <= 8; i ++)
			{
				var multiplier = (float) (i * Math.Min(Width, Height) / 256.0);
				for (var j = 0; j < 16; j ++)
				{
					var angle = j * Math.PI / 8;
					var pointXEstimate = 16 * Math.Pow(Math.Sin(angle), 3);
					var pointYEstimate = 13 * Math.Cos(angle) - 5 * Math.Cos(2 * angle) - 2 * Math.Cos(3 * angle) - Math.Cos(4 * angle);
					var pointX = center.X + multiplier * (float) pointXEstimate;
					var pointY = center.Y - Height / 16 - multiplier * (float) pointYEstimate;
					result.Add(new Vector2(pointX, pointY));
				}
			}
			return result;
		}

		/// <summary>
		/// Samples the hypocycloid at 16 angles for 8 sizes. At angle π, x = 6cos π - cos 6π = -7.
		/// At the largest multiplier, 8·min / 108, that point sits about 0.52·min from the center.
		/// </summary>
		private IList<Vector2> InitDots5()
		{
			var result = new List<Vector2>();
			//Hipocycloid algorithm: x = 6cos a - cos 6a, y = 6 sin a - sin 6a
			for (var i = 1; i <= 8; i++)
			{
				var multiplier = i * Math.Min(Width, Height) / 108f;
				for (var j = 0; j < 16; j++)
				{
					var angle = j * Math.PI / 8;
					var pointXEstimate = 6 * Math.Cos(angle) - Math.Cos(6 * angle);
					var pointYEstimate = 6 * Math.Sin(angle) - Math.Sin(6 * angle);
					var pointX = center.X + multiplier * (float)pointXEstimate;
					var pointY = center.Y - multiplier * (float)pointYEstimate;
					result.Add(new Vector2(pointX, pointY));
				}
			}
			return result;
		}
	}
}
