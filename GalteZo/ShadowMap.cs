/*
 * Computes the light view and orthographic projection used to render a shadow map, and owns the
 * single-channel float render target it is drawn into. Each SetMatrices overload fits the light's
 * box in a different way: around a sphere, around an axis-aligned volume, or around a slice of the
 * camera frustum. Each overload overwrites matView and matProj for later rendering.
 * CreateVertexBuffer builds a full-screen quad with both normalized and pixel texture coordinates
 * for screen-space passes.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace GalteZo
{
	class ShadowMap
	{
		const bool tunableManagerEnabled = false;

		internal RenderTarget2D renderTarget;
		internal Texture2D texture;

		internal Matrix matView = Matrix.Identity;
		internal Matrix matProj = Matrix.Identity;

		/// <summary>
		/// Scratch storage for the eight corners of the bounding volume, reused on each call so no
		/// allocation happens per call.
		/// </summary>
		Vector3[] volumeCorners = new Vector3[8];

		/// <summary>
		/// Near and far distances of the frustum slice that the camera-based SetMatrices fits the
		/// shadow map to.
		/// </summary>
		Tunable shadowDistanceTable0 = TunableManager.Add("shadowDistanceTable0", 1000.0f, false);
		Tunable shadowDistanceTable1 = TunableManager.Add("shadowDistanceTable1", 4000.0f, false);

		/// <summary>
		/// Filled only while the D key is held in the camera-based SetMatrices, one slot per shadow
		/// map index.
		/// </summary>
		Vector3[] DebugLookAtPositionTable = new Vector3[3];
		Vector3[,] DebugBoxCornerTable = new Vector3[3, 8];
		Vector3[,] DebugFrustumCornerTable = new Vector3[3, 8];
		Vector3[,] DebugMaximumPositionTable = new Vector3[3, 2];

		Vector3[] cornerTable = new Vector3[8];

		/// <summary>
		/// Vertex layout for the full-screen quad: a Vector4 position at offset 0 (16 bytes), then
		/// two Vector2 texture coordinates at offsets 16 and 24, for a 32-byte stride.
		/// </summary>
		internal struct Vertex2D
		{
			internal Vector4 position;
			internal Vector2 textureCoordinate;
			internal Vector2 textureCoordinate2;

			internal Vertex2D(Vector4 position, Vector2 textureCoordinate, Vector2 textureCoordinate2)
			{
				this.position = position;
				this.textureCoordinate = textureCoordinate;
				this.textureCoordinate2 = textureCoordinate2;
			}

			internal static readonly VertexElement[] VertexElements =
			{
				new VertexElement(0, VertexElementFormat.Vector4, VertexElementUsage.Position, 0),
				new VertexElement(16, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
				new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 1)
			};
		}

		/// <summary>
		/// Slice boundaries: slice i spans entries i to i+1, so entries 0 and 1 give the near and
		/// far distances of the first slice.
		/// </summary>
		float[] shadowDistanceTable = new float[4];

		Vector3[] lightSpaceCornerPosition = new Vector3[8];

		internal ShadowMap(GraphicsDevice graphicsDevice, int size)
		{
			// SurfaceFormat.Single stores one float per texel, so the target holds a single depth
			// value per pixel.
			this.renderTarget = new RenderTarget2D(graphicsDevice, size, size, false, SurfaceFormat.Single, DepthFormat.Depth24Stencil8);
		}

		/// <summary>
		/// The second texture coordinate runs from 0 to the pixel width and height, so a 1280x720
		/// target gives (1280, 720) at the top-right corner while the first coordinate gives (1,
		/// 1).
		/// </summary>
		internal static VertexBuffer CreateVertexBuffer(GraphicsDevice device, int width, int height)
		{
			float width2 = width;
			float height2 = height;

			// The corners are listed in strip order: bottom-left, bottom-right, top-left,
			// top-right, at clip-space depth 0.5.
			Vertex2D[] vertices = new Vertex2D[]
			{
				new Vertex2D(
					new Vector4(-1, -1, 0.5f, 1),
					new Vector2(0, 0),
					new Vector2(0, 0)
				),
				new Vertex2D(
					new Vector4( 1, -1, 0.5f, 1),
					new Vector2(1, 0),
					new Vector2(width2, 0)
				),
				new Vertex2D(
					new Vector4(-1,  1, 0.5f, 1),
					new Vector2(0, 1),
					new Vector2(0, height2)
				),
				new Vertex2D(
					new Vector4( 1,  1, 0.5f, 1),
					new Vector2(1, 1),
					new Vector2(width2, height2)
				)
			};

			VertexBuffer fullScreenVertexBuffer = new VertexBuffer(
				device,
				new VertexDeclaration(
					Vertex2D.VertexElements
				),
				vertices.Length,
				BufferUsage.None);

			fullScreenVertexBuffer.SetData(vertices);
			return fullScreenVertexBuffer;
		}

		internal void SetMatrices(Vector3 position, float radius, Vector3 lightDirection, float radiusMultiplier)
		{
			// The light is placed one radius back from the target, against the light direction.
			Vector3 lightPos = position - lightDirection * radius;
			matView = Matrix.CreateLookAt(lightPos, position, Vector3.UnitZ);

			// With radius 100 and multiplier 1.5 the box spans ±150 on X and Y and reaches 3000
			// units deep.
			float radius2 = radius * radiusMultiplier;
			matProj = Matrix.CreateOrthographicOffCenter(
				-radius2, radius2,
				-radius2, radius2,
				0.0f, radius2 * 20.0f);
		}

		internal void SetMatrices(Vector3 boundingVolumeMin, Vector3 boundingVolumeMax, Vector3 lightDirection)
		{
			// Takes the volume's centre and half-extent; the radius is the half-diagonal, so the
			// sphere encloses the whole box.
			Vector3 boundingVolumeHalfSize = (boundingVolumeMax - boundingVolumeMin) / 2.0f;
			Vector3 boundingVolumeCenter = (boundingVolumeMax + boundingVolumeMin) / 2.0f;
			float boundingVolumeRadius = boundingVolumeHalfSize.Length();

			volumeCorners[0] = boundingVolumeCenter + new Vector3(-boundingVolumeHalfSize.X, -boundingVolumeHalfSize.Y, -boundingVolumeHalfSize.Z);
			volumeCorners[1] = boundingVolumeCenter + new Vector3(-boundingVolumeHalfSize.X, -boundingVolumeHalfSize.Y, +boundingVolumeHalfSize.Z);
			volumeCorners[2] = boundingVolumeCenter + new Vector3(-boundingVolumeHalfSize.X, +boundingVolumeHalfSize.Y, -boundingVolumeHalfSize.Z);
			volumeCorners[3] = boundingVolumeCenter + new Vector3(-boundingVolumeHalfSize.X, +boundingVolumeHalfSize.Y, +boundingVolumeHalfSize.Z);
			volumeCorners[4] = boundingVolumeCenter + new Vector3(+boundingVolumeHalfSize.X, -boundingVolumeHalfSize.Y, -boundingVolumeHalfSize.Z);
			volumeCorners[5] = boundingVolumeCenter + new Vector3(+boundingVolumeHalfSize.X, -boundingVolumeHalfSize.Y, +boundingVolumeHalfSize.Z);
			volumeCorners[6] = boundingVolumeCenter + new Vector3(+boundingVolumeHalfSize.X, +boundingVolumeHalfSize.Y, -boundingVolumeHalfSize.Z);
			volumeCorners[7] = boundingVolumeCenter + new Vector3(+boundingVolumeHalfSize.X, +boundingVolumeHalfSize.Y, +boundingVolumeHalfSize.Z);

			// First pass: a provisional light view from the box centre is used only to measure the
			// box in light space.
			Vector3 lightPos = boundingVolumeCenter - lightDirection * boundingVolumeRadius;

			matView = Matrix.CreateLookAt(lightPos, boundingVolumeCenter, Vector3.UnitZ);

			Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
			Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);

			// Projects all eight corners into the provisional light view and keeps their
			// axis-aligned bounds.
			for (int i = 0; i < 8; i++)
			{
				Vector3 upToDate = Vector3.Transform(volumeCorners[i], matView);
				min = Vector3.Min(upToDate, min);
				max = Vector3.Max(upToDate, max);
			}

			Vector3 center = (max + min) / 2.0f;
			Vector3 halfSize = (max - min) / 2.0f;

			Matrix matInverse = Matrix.Invert(matView);

			// The light-space bounds' centre is mapped back to world space, and the view is
			// rebuilt around it so the box is symmetric about the view axis.
			boundingVolumeCenter = Vector3.Transform(center, matInverse);

			matView = Matrix.CreateLookAt(boundingVolumeCenter - lightDirection * boundingVolumeRadius, boundingVolumeCenter, Vector3.UnitZ);

			// The width and height come from the measured light-space bounds, and the depth is
			// four radii from the light.
			matProj = Matrix.CreateOrthographicOffCenter(
				-halfSize.X, halfSize.X,
				-halfSize.Y, halfSize.Y,
				0.0f, boundingVolumeRadius * 4.0f);
		}

		/// <summary>
		/// Applies a full 4x4 transform and divides by W, which is needed to map clip-space points
		/// back through an inverse projection.
		/// </summary>
		private Vector3 Transform(Vector3 v3, Matrix m)
		{
			Vector4 v4 = Vector4.Transform(new Vector4(v3, 1.0f), m);
			return new Vector3(v4.X / v4.W, v4.Y / v4.W, v4.Z / v4.W);
		}

		internal void SetMatrices(GalteZo tf, Vector3 lightDirection, Camera camera)
		{
			Vector3 cameraForward = camera.Transform.Forward;
			cameraForward.Normalize();
			lightDirection.Normalize();

			Matrix lightView = new Matrix();
			Matrix lightProj = new Matrix();

			bool debug = tf.Keyboard2.GetState().IsKeyPressed(Keys.D);

			// The tunables give slice 0 its range; entries 2 and 3 are cleared because the loop
			// below reads only indices 0 and 1.
			shadowDistanceTable[0] = (float)shadowDistanceTable0;
			shadowDistanceTable[1] = (float)shadowDistanceTable1;
			shadowDistanceTable[2] = 0.0f;
			shadowDistanceTable[3] = 0.0f;

			// Only shadow map index 0 runs, so matView and matProj always come from the first
			// slice.
			for (int shadowMapType = 0; shadowMapType < 1; shadowMapType++)
			{
				Vector3 lookAtPosition = new Vector3(0, 0, 0);
				// A provisional light view through the origin, used only to express points in
				// light space.
				Vector3 lightPositon = lookAtPosition - lightDirection;
				lightView = Matrix.CreateLookAt(lightPositon, lookAtPosition, Vector3.UnitZ);

				Vector3 maximumPositionInLightSpace = new Vector3(float.MinValue, float.MinValue, float.MinValue);
				Vector3 minimumPositionInLightSpace = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);

				// Perspective frustum with a 45 degree field of view and the viewport's aspect
				// ratio, limited to the slice's near and far distances.
				lightProj = Matrix.CreatePerspectiveFieldOfView(
					MathHelper.ToRadians(45.0f),
					tf.ViewportSize.X / tf.ViewportSize.Y,
					shadowDistanceTable[shadowMapType],
					shadowDistanceTable[shadowMapType + 1]);

				// Inverting camera view times this projection maps clip-space points back to world
				// space.
				Matrix viewProjectionInverse = Matrix.Invert(camera.View * lightProj);

				// Corners at clip-space depth 0 lie on the near plane (0 to 3), and corners at
				// depth 1 lie on the far plane (4 to 7).
				cornerTable[0] = Transform(new Vector3(-1.0f, +1.0f, 0.0f), viewProjectionInverse);
				cornerTable[1] = Transform(new Vector3(+1.0f, +1.0f, 0.0f), viewProjectionInverse);
				cornerTable[2] = Transform(new Vector3(+1.0f, -1.0f, 0.0f), viewProjectionInverse);
				cornerTable[3] = Transform(new Vector3(-1.0f, -1.0f, 0.0f), viewProjectionInverse);
				cornerTable[4] = Transform(new Vector3(-1.0f, +1.0f, +1.0f), viewProjectionInverse);
				cornerTable[5] = Transform(new Vector3(+1.0f, +1.0f, +1.0f), viewProjectionInverse);
				cornerTable[6] = Transform(new Vector3(+1.0f, -1.0f, +1.0f), viewProjectionInverse);
				cornerTable[7] = Transform(new Vector3(-1.0f, -1.0f, +1.0f), viewProjectionInverse);

				// Each world-space frustum corner is moved into light space and added to the
				// running bounding box.
				for (int i = 0; i < 8; i++)
				{
						lightSpaceCornerPosition[i] = Vector3.Transform(cornerTable[i], lightView);
						maximumPositionInLightSpace = Vector3.Max(maximumPositionInLightSpace, lightSpaceCornerPosition[i]);
						minimumPositionInLightSpace = Vector3.Min(minimumPositionInLightSpace, lightSpaceCornerPosition[i]);
				}

				Vector3 centerPositionInLightSpace = (maximumPositionInLightSpace + minimumPositionInLightSpace) / 2.0f;
				Vector3 lightDimensionSizeInLightSpace = maximumPositionInLightSpace - minimumPositionInLightSpace;

				Matrix inverseView = Matrix.Invert(lightView);

				// The light-space box centre is mapped back to world space, and the light sits
				// there looking along lightDirection, so the box is centred on the view axis.
				lightPositon = Vector3.Transform(centerPositionInLightSpace, inverseView);
				lookAtPosition = lightPositon + lightDirection;
				lightView = Matrix.CreateLookAt(lightPositon, lookAtPosition, Vector3.UnitZ);

				inverseView = Matrix.Invert(lightView);

				// The depth extent is held at 500 or more so that a thin slice still gives a
				// usable depth range.
				lightDimensionSizeInLightSpace.Z = Math.Max(500.0f, lightDimensionSizeInLightSpace.Z);

				// The box is asymmetric in depth: with Z = 600 the near plane is -12000 and the
				// far plane is 300, which keeps casters far toward the light inside the map.
				lightProj = Matrix.CreateOrthographicOffCenter(
				-lightDimensionSizeInLightSpace.X / 2.0f, lightDimensionSizeInLightSpace.X / 2.0f,
				-lightDimensionSizeInLightSpace.Y / 2.0f, lightDimensionSizeInLightSpace.Y / 2.0f,
				-lightDimensionSizeInLightSpace.Z * 20.0f, lightDimensionSizeInLightSpace.Z / 2.0f);

				// While D is held, the fitted box corners and frustum corners are recorded in
				// world space for inspection.
				if (debug)
				{
					// Start

					DebugLookAtPositionTable[shadowMapType] = lookAtPosition;

					float width = lightDimensionSizeInLightSpace.X;
					float height = lightDimensionSizeInLightSpace.Y;
					float depth = lightDimensionSizeInLightSpace.Z;
					DebugBoxCornerTable[shadowMapType, 0] = Transform(new Vector3(-0.5f * width, 0.5f * height, 2 * depth),
						inverseView);
					DebugBoxCornerTable[shadowMapType, 1] = Transform(new Vector3(0.5f * width, 0.5f * height, 2 * depth),
						inverseView);
					DebugBoxCornerTable[shadowMapType, 2] = Transform(new Vector3(0.5f * width, -0.5f * height, 2 * depth),
						inverseView);
					DebugBoxCornerTable[shadowMapType, 3] = Transform(new Vector3(-0.5f * width, -0.5f * height, 2 * depth),
						inverseView);
					DebugBoxCornerTable[shadowMapType, 4] = Transform(new Vector3(-0.5f * width, 0.5f * height, -2 * depth),
						inverseView);
					DebugBoxCornerTable[shadowMapType, 5] = Transform(new Vector3(0.5f * width, 0.5f * height, -2 * depth),
						inverseView);
					DebugBoxCornerTable[shadowMapType, 6] = Transform(new Vector3(0.5f * width, -0.5f * height, -2 * depth),
						inverseView);
					DebugBoxCornerTable[shadowMapType, 7] = Transform(new Vector3(-0.5f * width, -0.5f * height, -2 * depth),
						inverseView);

					for (int i = 0; i < 8; i++)
					{
						DebugFrustumCornerTable[shadowMapType, i] = cornerTable[i];
					}

					// End
				}
				// Publishes the fitted matrices for the shadow render pass.
				matView = lightView;
				matProj = lightProj;
			}
		}
	}
}
