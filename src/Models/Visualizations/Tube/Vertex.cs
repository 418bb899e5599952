/*
 * Vertex carrying position, normal, color and texture coordinate. Pack = 1 places the fields back
 * to back in declaration order. Every constructor chains down to the four-argument one. Overloads
 * without a normal use the normalized position, the direction from the origin, and overloads
 * without a color use white.
 */
using System.Runtime.InteropServices;

using SharpDX;

namespace Obdera.Models.Visualizations.Tube
{
	/// <summary>
	/// Defines positional, normal, color and texture coordinate data for vertices.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct Vertex
	{
		public Vector3 Position;
		public Vector3 Normal;
		public Color Color;
		public Vector2 TexCoord;

		public Vertex(Vector3 position, Vector2 texCoord)
			: this(position, Color.White, texCoord)
		{
		}

		/// <summary>
		/// The normal is Vector3.Normalize(position); for example, position (0, 3, 4) gives normal
		/// (0, 0.6, 0.8).
		/// </summary>
		public Vertex(Vector3 position, Color color, Vector2 texCoord)
			: this(position, Vector3.Normalize(position), color, texCoord)
		{
		}

		public Vertex(float pX, float pY, float pZ, Vector2 texCoord)
			: this(new Vector3(pX, pY, pZ), texCoord)
		{
		}

		public Vertex(float pX, float pY, float pZ, Color color, Vector2 texCoord)
			: this(new Vector3(pX, pY, pZ), color, texCoord)
		{
		}

		/// <summary>
		/// Takes the normal as explicit components instead of deriving it from the position.
		/// </summary>
		public Vertex(float pX, float pY, float pZ, float nX, float nY, float nZ, Color color, Vector2 texCoord)
			: this(new Vector3(pX, pY, pZ), new Vector3(nX, nY, nZ), color, texCoord)
		{
		}

		public Vertex(float pX, float pY, float pZ, Vector3 normal, Color color, Vector2 texCoord)
			: this(new Vector3(pX, pY, pZ), normal, color, texCoord)
		{
		}

		public Vertex(Vector3 position, Vector3 normal, Color color, Vector2 texCoord)
		{
			this.Position = position;
			this.Normal = normal;
			this.Color = color;
			this.TexCoord = texCoord;
		}
	}
}
