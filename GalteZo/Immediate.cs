/*
 * Collects debug line segments in a fixed vertex array during a frame and draws them all at once
 * as a line list. DrawLine appends one segment (two vertices), and DrawVertex and both DrawAxis
 * overloads build on it. Draw uploads the array, renders the lines with the "Immediate" effect,
 * then resets the count. Lines added after Draw go into the next batch.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GalteZo
{
	class Immediate
	{
		GraphicsDevice graphicsDevice;
		/// <summary>
		/// Two vertices per line, so 20000 entries hold the 10000-line capacity of MAXLINES.
		/// </summary>
		protected volatile VertexPositionColor[] Vertices = new VertexPositionColor[20000];
		/// <summary>
		/// Number of lines queued since the last Draw; line n occupies vertices 2n and 2n+1.
		/// </summary>
		volatile int numLines;
		protected VertexBuffer vertexBuffer;
		protected Effect effect;
		const int MAXLINES = 10000; // maximum lines to be drawn

		internal Immediate(GalteZo tf, GraphicsDevice graphicsDevice)
		{
			this.graphicsDevice = graphicsDevice;

			effect = tf.SafeLoad<Effect>("Immediate");
			effect.CurrentTechnique = effect.Techniques["Immediate"];

			vertexBuffer = new VertexBuffer(
				graphicsDevice,
				VertexPositionColor.VertexDeclaration,
				Vertices.Length,
				BufferUsage.None);
		}

		internal void DrawLine(Vector3 A, Vector3 B, Color color)
		{
			// Extra lines are dropped silently once numLines reaches MAXLINES - 1, so at most 9999
			// lines are kept per batch.
			if (numLines >= (MAXLINES - 1))
				return;
			// With numLines = 2 this writes vertices 4 and 5.
			Vertices[numLines * 2 + 0].Position = A;
			Vertices[numLines * 2 + 0].Color = color;
			Vertices[numLines * 2 + 1].Position = B;
			Vertices[numLines * 2 + 1].Color = color;
			numLines++;
		}

		internal void DrawVertex(Vector3 A, float size, Color color)
		{
			// Halving gives a cross centred on A whose arms span the full size; size 2 gives arms
			// from A-1 to A+1 on each axis.
			float thisSize = size * 0.5f;
			Vector3 X = new Vector3(thisSize, 0.0f, 0.0f);
			Vector3 Y = new Vector3(0.0f, thisSize, 0.0f);
			Vector3 Z = new Vector3(0.0f, 0.0f, thisSize);
			DrawLine(A - X, A + X, color);
			DrawLine(A - Y, A + Y, color);
			DrawLine(A - Z, A + Z, color);
		}

		internal void DrawAxis(Vector3 A, float size)
		{
			Vector3 X = new Vector3(size, 0.0f, 0.0f);
			Vector3 Y = new Vector3(0.0f, size, 0.0f);
			Vector3 Z = new Vector3(0.0f, 0.0f, size);
			DrawLine(A, A + X, Color.Red);
			DrawLine(A, A + Y, Color.Green);
			DrawLine(A, A + Z, Color.Blue);
		}

		internal void DrawAxis(Matrix m, float size)
		{
			// The rows of the matrix are read as its X, Y and Z basis vectors and row 4 as its
			// translation, so the axes follow the matrix's rotation and scale.
			Vector3 X = new Vector3(m.M11, m.M12, m.M13);
			Vector3 Y = new Vector3(m.M21, m.M22, m.M23);
			Vector3 Z = new Vector3(m.M31, m.M32, m.M33);
			Vector3 pos = new Vector3(m.M41, m.M42, m.M43);
			DrawLine(pos, pos + X * size, Color.Red);
			DrawLine(pos, pos + Y * size, Color.Green);
			DrawLine(pos, pos + Z * size, Color.Blue);
		}

		internal void Draw(Matrix viewProj)
		{
			if (numLines == 0)
				return;
			// The whole array is uploaded, but only the first numLines * 2 vertices are drawn.
			vertexBuffer.SetData(Vertices);

			effect.Parameters["WorldViewProj"].SetValue(viewProj);
			foreach (EffectPass pass in effect.CurrentTechnique.Passes)
			{
				pass.Apply();

				graphicsDevice.SetVertexBuffer(vertexBuffer);
				graphicsDevice.DrawPrimitives(PrimitiveType.LineList, 0, numLines);
			}
			// Resetting the count starts a new batch.
			numLines = 0;
		}
	}
}
