using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

using Microsoft.Win32;

using GalteZo.SkinnedModel;

using Ode;

#pragma warning disable 162

namespace GalteZo
{
    public class DirtBike
    {
        /// <summary>
        /// Chooses what BuildVertices and Render do with each generated row: WayPoints only records
        /// waypoints and discards vertices, Collision turns each segment into a trimesh, Scene
        /// draws lit geometry, and TextureHeightfield and TextureGlobal bake textures seen from
        /// above. SetRenderType stores the value and must run before Build, because every row built
        /// afterwards is handled according to it.
        /// </summary>
        internal enum RenderType
        {
            WayPoints,
            TextureHeightfield,
            Scene,
            TextureGlobal,
            Collision,
            StartLineTransform
        };

        // Track type.
        public enum TrackType
        {
            /// <summary>
            /// The numeric values matter because ReadFromStream casts a stored integer straight to
            /// this enum and compares it with Motocross and HyperCross, so renumbering members
            /// would change how existing files are read.
            /// </summary>
            Invalid,
            Motocross,
            HyperCross = 3
        };

        // Profile type.
        public enum ProfileType
        {
            /// <summary>
            /// Straight (0) is computed by GetHeight as a linear ramp, and every other non-negative
            /// value indexes a row of the pProfile table. When reading older files, ReadFromStream
            /// turns a ChronoLine segment into a Straight one that starts a new handle, and it
            /// drops Close segments.
            /// </summary>
            FirstOneOnly = -5,
            All = -4,
            ChronoLine = -3,
            Close = -2,
            Curve = -1,
            Straight = 0,
            Other = 1,
        };

        public enum ParameterType
        {
            Type,
            Length,
            Height,
            EndHeight,
            Width,
            Smooth,
            Rotation,
            Banking
        };

        /// <summary>
        /// Extra half-width added to each row only in TextureGlobal mode, so the baked colour
        /// texture covers a band wider than the drivable track.
        /// </summary>
        private const float RENDER_EXTRA_WIDTH = 300;
        /// <summary>
        /// Lower bound for the outer fade band of every row; BuildVertices takes the larger of this
        /// and the waypoint's smooth value.
        /// </summary>
        private const float RENDER_SMOOTH = 300;

        /// <summary>
        /// Spacing in world units between resampled waypoints; it is also the sampling step along
        /// splines and the unit that the GetWayPoint* helpers use to turn a distance into a
        /// waypoint index.
        /// </summary>
        private const float BAJA_DIST_WAYPOINTS = 100.0f;
        /// <summary>
        /// Ratio of far plane to near plane in the top-down bake projections, and the default for
        /// heightMapUnitHeight set by Reset.
        /// </summary>
        private const float BAJA_DIST_FRONT_TO_BACK = 1000.0f;
        private const float BAJA_DIST_GATES = 1.0e+4f;

        /// <summary>
        /// Capacity of V and of the GPU vertex buffer; all rows queued between two Render calls
        /// must fit, i.e. at most 32768 / 4 = 8192 rows.
        /// </summary>
        private const int VB_SIZE = 32768;
        private const int IB_SIZE = 163840;

        /// <summary>
        /// Samples per segment: BuildSegment emits one unstitched starting row and then 27 stitched
        /// rows, so every per-step delta is divided by 27.
        /// </summary>
        private const int PROFILE_NUMPOINTS = 28;
        /// <summary>
        /// Scales profile table values, which peak near 46, down to about 0.92, so a segment's
        /// height field gives the approximate peak of its bump.
        /// </summary>
        private const float PROFILE_MULTIPLIER = 0.02f;

        private GalteZo tf;
        private GraphicsDevice graphicsDevice;
        private VertexBuffer VB;
        private IndexBuffer IB;
        /// <summary>
        /// Write cursors into V and I. BuildVertices advances them, and Render resets both to 0
        /// after it consumes the arrays unless preserveBuffersAfterRender is set.
        /// </summary>
        private int vertexPos;
        private int indexPos;

        /// <summary>
        /// Alpha byte derived by SetAlpha; for example SetAlpha(1.0f) gives 255.
        /// </summary>
        private byte A;

        private RenderType renderType;
        private bool boundingVolume;

        /// <summary>
        /// Axis-aligned bounds of the track, grown by BuildVertices only while boundingVolume is
        /// true (during BuildWayPoints). Height uses the Z extent, and GenerateTexture uses the min
        /// Z to pick the heightfield clear value.
        /// </summary>
        internal Vector3 boundingVolumeMin;
        internal Vector3 boundingVolumeMax;

        /// <summary>
        /// Cursor waypoint moved along the track by BuildSegment and BuildHandle. Start seeds it
        /// from a handle, and each segment continues from wherever the previous one left it.
        /// </summary>
        private WayPoint currentWayPoint = new WayPoint();
        /// <summary>
        /// CPU-side staging vertices, uploaded to VB in Render; only the first vertexPos entries
        /// are meaningful.
        /// </summary>
        private VertexPositionNormalColor[] V = new VertexPositionNormalColor[VB_SIZE];
        /// <summary>
        /// CPU-side staging indices; Render may swap this array out temporarily to reverse the
        /// triangle order and restores it before returning.
        /// </summary>
        private ushort[] I = new ushort[IB_SIZE];

        /// <summary>
        /// Last normal that came from a non-degenerate cross product; rows whose cross product is
        /// too short reuse it. Build resets it to +Z before each pass.
        /// </summary>
        private Vector3 lastNormal;

        /// <summary>
        /// Vertex for track geometry. The VertexElements offsets 0, 12 and 24 match the field
        /// order: two 12-byte Vector3s followed by a 4-byte packed Color.
        /// </summary>
        internal struct VertexPositionNormalColor
        {
            internal Vector3 position;
            internal Vector3 normal;
            internal Color color;

            internal VertexPositionNormalColor(Vector3 position, Vector3 normal, Color color)
            {
                this.position = position;
                this.normal = normal;
                this.color = color;
            }

            internal static readonly VertexElement[] VertexElements =
            {
                new VertexElement( 0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
                new VertexElement(24, VertexElementFormat.Color, VertexElementUsage.Color, 0)
            };
        }

        /// <summary>
        /// Vertex for the shared terrain patch. CreateBuffers fills Position with grid coordinates
        /// in patch units rather than world positions; what differs between draws of the same
        /// buffer is the Start and Scale effect parameters that drawTerrainBlock sets for each
        /// block.
        /// </summary>
        internal struct VertexPosition
        {
            internal Vector3 Position;

            internal VertexPosition(Vector3 Position)
            {
                this.Position = Position;
            }

            internal static readonly VertexElement[] VertexElements =
            {
                new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            };
        }

        /// <summary>
        /// One piece of track inside a Handle. It holds the profile type, length, bump height, end
        /// height and rotation directly. Width, smooth, banking and transform are kept in its own
        /// wayPoint, which BuildSegment also uses as the target the previous segment interpolates
        /// toward. The collision trimesh is created lazily in Render.
        /// </summary>
        public class Segment
        {
            public ProfileType type;
            public int height;
            public bool selected;
            public int length;
            public int endHeight;
            public int rotation;
            /// <summary>
            /// Created by Render in Collision mode the first time the segment is built; afterwards
            /// only its transform is updated, so a change of shape needs DestroyTriMesh first.
            /// </summary>
            internal TriMeshData triMeshData;
            internal TriMesh triMesh;
            internal Handle handle;

            /// <summary>
            /// Setting true also selects the owning handle; setting false leaves the handle's
            /// selection as it was. SelectEverySegment writes the field directly and so skips this
            /// coupling.
            /// </summary>
            public bool Selected
            {
                get
                {
                    return selected;
                }
                set
                {
                    selected = value;
                    if (selected)
                    {
                        handle.selected = true;
                    }
                }
            }

            /// <summary>
            /// Backing store for the width, smooth, banking and transform properties. The field
            /// initializer runs before any constructor body, so Init can already write width
            /// through it.
            /// </summary>
            internal WayPoint wayPoint = new WayPoint();

            /// <summary>
            /// The handle must be non-null, because Selected and DestroyTriMesh dereference it.
            /// </summary>
            public Segment(Handle handle)
            {
                this.handle = handle;
                Init();
            }

            /// <summary>
            /// Also sets the owning track's rebuildCollision flag, even when no trimesh existed, so
            /// the next Join with applyChanges rebuilds collision and waypoints.
            /// </summary>
            public void DestroyTriMesh()
            {
                if (triMesh != null)
                {
                    triMesh.Destroy();
                    triMesh = null;
                }
                handle.db.rebuildCollision = true;
            }

            /// <summary>
            /// Copies the shape and the handle reference but resets rotation to 0 and leaves the
            /// trimesh unset, so the copy gets its own collision mesh. Properties such as width go
            /// through the accessors into this segment's own new wayPoint; other waypoint fields
            /// keep their defaults.
            /// </summary>
            public Segment(Segment otherSegment)
            {
                type = otherSegment.type;
                length = otherSegment.length;
                height = otherSegment.height;
                width = otherSegment.width;
                endHeight = otherSegment.endHeight;
                smooth = otherSegment.smooth;
                rotation = 0;
                banking = otherSegment.banking;
                transform = otherSegment.transform;
                handle = otherSegment.handle;
                selected = otherSegment.selected;
                triMeshData = null;
                triMesh = null;
            }

            public void Init()
            {
                // Casts to profile index 29, which has no named member, so GetHeight takes its
                // default branch and reads pProfile[29].
                type = (ProfileType)29;
                selected = false;
                length = 0;
                height = 0;
                width = 1500;
                endHeight = 0;
                smooth = 0;
                rotation = 0;
                banking = 0;
            }

            /// <summary>
            /// Truncates the waypoint's float width to an int; for example 1499.7 reads back as
            /// 1499.
            /// </summary>
            public int width
            {
                get
                {
                    return (int)wayPoint.width;
                }
                set
                {
                    wayPoint.width = value;
                }
            }

            public int smooth
            {
                get
                {
                    return (int)wayPoint.smooth;
                }
                set
                {
                    wayPoint.smooth = value;
                }
            }

            public int banking
            {
                get
                {
                    return (int)wayPoint.banking;
                }
                set
                {
                    wayPoint.banking = value;
                }
            }

            public Matrix transform
            {
                get
                {
                    return wayPoint.transform;
                }
                set
                {
                    wayPoint.transform = value;
                }
            }
        }

        /// <summary>
        /// Base track colours written to and read from files; SetAlpha rewrites their alpha and
        /// derives the private variants from them.
        /// </summary>
        public Color colorT1A;
        public Color colorT2A;
        public Color colorOT;

        /// <summary>
        /// Same RGB as the matching public colour with alpha 0. BuildVertices puts these on the
        /// outer vertices so the track colour fades out across the smooth band.
        /// </summary>
        private Color colorT10;
        private Color colorT20;
        private Color colorH1A;
        private Color colorH10;

        // track size
        internal float length;

        /// <summary>
        /// Detail tiling control: the terrain effect receives tileRepeat / 1024 per node, so the
        /// default of 70 gives about 0.068 texture repeats per node.
        /// </summary>
        internal float tileRepeat;

        /// <summary>
        /// Nodes per side of the single terrain patch in CreateBuffers: 64 cells, i.e. 65 × 65
        /// vertices, or 67 × 67 with the skirt.
        /// </summary>
        private const int numNodesPerUnitSide = 64;
        /// <summary>
        /// Upper bound on the level of detail; GetLevel clamps its result to 0 … numLevels - 1,
        /// i.e. a block scale of at most 1 &lt;&lt; 5 = 32.
        /// </summary>
        private const int numLevels = 6;  // numLevels = 1 + log2(numNodesPerSide / numNodesPerUnitSide)

        /// <summary>
        /// Copied from numNodesPerSideBeforeCreation only in CreateTerrain, so edits to the public
        /// value take effect at the next CreateTerrain. Height lookups wrap with a mask, which
        /// matches the grid only when this is a power of two.
        /// </summary>
        private int numNodesPerSide;
        public int numNodesPerSideBeforeCreation;

        /// <summary>
        /// Tint for both dust generators; Reset makes it equal to colorT1A, and files from version
        /// 34 on override it.
        /// </summary>
        public Color particlesColor;

        private Texture2D tileTexture;

        /// <summary>
        /// Asset names for the textures; an empty string means no texture, and LoadTexture and
        /// ReadTextureFromString then set the texture to null.
        /// </summary>
        public string strTileTextureName = "";
        public string[] strMainTextureNames = { "", "" };
        public string[] strHeightTextureNames = { "", "" };
        public string strParticlesTextureName = "";
        public string strSkyBoxTextureName = "";
        public string strLogoTextureName = "";

        /// <summary>
        /// Index 0 holds the colour baked with the track drawn, index 1 the colour baked without
        /// it; GenerateTextures fills both.
        /// </summary>
        internal Texture2D[] mainTextures = new Texture2D[2];
        /// <summary>
        /// Index 0 is the track heightfield and index 1 the smoothed, wrapped surrounding
        /// heightfield. Index 2 exists only in the track editor and is baked from the texture named
        /// by strHeightTextureNames[0].
        /// </summary>
        internal Texture2D[] heightTextures = new Texture2D[3];
        /// <summary>
        /// Indexed by the integer value of the ShadowMapEnum passed to BakeShadowMap, so only
        /// values that fit this two-element array can be baked.
        /// </summary>
        internal Texture2D[] shadowTextures = new Texture2D[2];
        internal Texture2D bakedGatesTexture;
        internal Texture2D arrowTexture;
        private Texture2D alphaMap;

        private const string strDEFAULT_TILE_TEXTURE_NAME = "textures/detail.jpg";

        private const string strDEFAULT_GATE_SMALL_NAME        = "models/gates/gatesmall.X";
        private const string strDEFAULT_GATE_SMALL_FINISH_NAME = "models/gates/gatesmall_Finish.X";
        private const string strDEFAULT_GATE_LARGE_NAME        = "models/gates/gatelarge.X";
        private const string strDEFAULT_GATE_LARGE_FINISH_NAME = "models/gates/gatelarge_Finish.X";

        private const string strDEFAULT_SKYBOX_NAME = "Textures/SkyBoxes/Snow";

        internal ParticleGenerator[] DustGenerators = new ParticleGenerator[2];

        private TrackType trackType;
        /// <summary>
        /// Turn node coordinates into a flat index n = x + (y &lt;&lt; shift) after wrapping with
        /// the mask. For 512 nodes the shift is 9 and the mask 511, so x = -1 wraps to 511 and (3,
        /// 2) maps to 3 + 1024 = 1027.
        /// </summary>
        private int numNodesPerSideShift;
        private int numNodesPerSideMask;

        /// <summary>
        /// Read only from files below version 31, where it becomes the Z translation of every
        /// handle.
        /// </summary>
        public float trackRelativeHeight = -100.0f;
        /// <summary>
        /// Passed to the heightfield bake shaders as HeightMapUnitHeight.
        /// </summary>
        public float heightMapUnitHeight = BAJA_DIST_FRONT_TO_BACK;

        /// <summary>
        /// CPU copies of the baked heightfields, each numNodesPerSide² floats: [0] track, [1]
        /// surroundings, [2] editor-only. GenerateTexture reads them back from the GPU, and they
        /// are also handed to rc.CreateTerrain.
        /// </summary>
        private float[][] heights = new float[3][];

        /// <summary>
        /// Number of ping-pong blur passes applied to the baked heightfields by Smooth.
        /// </summary>
        public int numSmoothPasses = 10;

        /// <summary>
        /// Angles in radians that SetLights turns into the sun direction.
        /// </summary>
        public float sunAzimuth = 0.46f;
        public float sunElevation = 0.42f;

        public Vector3 ambientLightColor = new Vector3(0.45f, 0.45f, 0.45f);
        public Vector3 sunLightColor = new Vector3(0.9f, 0.9f, 0.9f);

        private Effect effect;

        /// <summary>
        /// Index of the first waypoint flagged as the chrono line, or -1 when none is.
        /// GetWayPointId uses it as the restart point when wrapping around a closed track.
        /// </summary>
        private int chronoLineWaypointId = -1;

        /// <summary>
        /// Stays at -1 only until Reset sets 3; files from version 40 on store their own value.
        /// </summary>
        public int raceNumLaps = -1;

        /// <summary>
        /// The map anchor, width, height and scale are fractions of the viewport width; DrawMap
        /// multiplies both X and Y by ViewportSize.X.
        /// </summary>
        private const float mapPosX = 0.85f;
        private const float mapPosY = 0.18f;
        private const float mapWidth = 0.25f;
        private const float mapHeight = 0.25f;
        private const float mapScale = 2;

        /// <summary>
        /// Set by Segment.DestroyTriMesh; consumed by Join, which rebuilds collision and waypoints
        /// only while applyChanges is also set.
        /// </summary>
        internal bool rebuildCollision = true;

        /// <summary>
        /// Vertical extent of the track bounds. It is only meaningful after a Build with
        /// boundingVolume set; right after the bounds are reset, min is 1e10 and max is -1e10, so
        /// this is negative.
        /// </summary>
        internal float Height
        {
            get
            {
                return boundingVolumeMax.Z - boundingVolumeMin.Z;
            }
        }

        /// <summary>
        /// Converts a 0-1 alpha to a byte and rebuilds the colour set: the inner track colours get
        /// alpha A, their outer twins get 0, colorH1A is black with alpha A for heightfield baking,
        /// and colorOT always ends with alpha 0. For example a = 0.5 gives A = 127.
        /// </summary>
        private void SetAlpha(float a)
        {
            // Set alpha values.
            A = (byte)(a * 255);
            colorT1A = new Color(colorT1A.R, colorT1A.G, colorT1A.B, A);
            colorT10 = new Color(colorT1A.R, colorT1A.G, colorT1A.B, (byte)0);
            colorT2A = new Color(colorT2A.R, colorT2A.G, colorT2A.B, A);
            colorT20 = new Color(colorT2A.R, colorT2A.G, colorT2A.B, (byte)0);
            colorH1A = new Color((byte)0, (byte)0, (byte)0, A);
            colorH10 = new Color(0, 0, 0, 0);
            colorOT = new Color(colorOT.R, colorOT.G, colorOT.B, (byte)0);
        }

        /// <summary>
        /// Rebuilds the terrain patch buffers, with a skirt only for Plain rendering. Switching to
        /// Terrain also clears segment and handle selection.
        /// </summary>
        internal void SetRenderType2(RenderType2 renderType2)
        {
            // Select plain rendering if we're baking the MAP.
            CreateBuffers(renderType2 == RenderType2.Plain);

            if (renderType2 == RenderType2.Terrain)
            {
                SelectEverySegment(false);
                SelectEveryHandle(false);
            }
        }

        /// <summary>
        /// Stores the mode for the next Build and picks the shader technique. The heightfield
        /// technique depends on whether the track itself is being drawn. WayPoints and Collision
        /// leave the technique unchanged because they do not draw.
        /// </summary>
        internal void SetRenderType(RenderType renderType, bool buildTrack, bool boundingVolume)
        {
            this.renderType = renderType;
            this.boundingVolume = boundingVolume;
            switch (renderType)
            {
                case RenderType.Scene:
                    effect.CurrentTechnique = effect.Techniques["Scene"];
                    tf.SetupLighting(effect);
                    break;
                case RenderType.TextureHeightfield:
                    if (buildTrack)
                    {
                        effect.CurrentTechnique = effect.Techniques["TrackH"];
                    }
                    else
                    {
                        effect.CurrentTechnique = effect.Techniques["PerimeterH"];
                    }
                    break;
                case RenderType.TextureGlobal:
                    effect.CurrentTechnique = effect.Techniques["Color"];
                    break;
            }
        }

        /// <summary>
        /// In WayPoints mode BuildVertices appends one entry per built row; CreateTerrain then
        /// replaces the list with evenly spaced points through ResampleWayPoints.
        /// </summary>
        internal List<WayPoint> wayPoints = new List<WayPoint>();


        internal int NumWayPoints
        {
            get
            {
                return wayPoints.Count;
            }
        }

        internal int ChronoLineWaypointId
        {
            get
            {
                return chronoLineWaypointId;
            }
        }

        /// <summary>
        /// Scans from the start and keeps only the first flagged waypoint; it has to be rerun
        /// whenever the list is replaced, as ResampleWayPoints does.
        /// </summary>
        internal void ComputeChronoLineWaypointId()
        {
            chronoLineWaypointId = -1;
            for (int i = 0; i < wayPoints.Count; i++)
            {
                if (wayPoints[i].chronoLine)
                {
                    chronoLineWaypointId = i;
                    return;
                }
            }
        }

        /// <summary>
        /// A track counts as closed exactly when some waypoint carries the chrono-line flag.
        /// </summary>
        internal bool TrackIsClosed
        {
            get
            {
                return chronoLineWaypointId != -1;
            }
        }

        public TrackType GetTrackType()
        {
            return this.trackType;
        }

        /// <summary>
        /// Applies pending edits once per request. Collision is rebuilt before waypoints, and
        /// because each rebuild calls SetRenderType, the track is left in WayPoints mode
        /// afterwards. Both flags are cleared, so repeated calls do nothing until new edits set
        /// them again.
        /// </summary>
        internal void Join(GameTime gameTime)
        {
            if (applyChanges)
            {
                if (rebuildCollision)
                {
                    BuildSegmentsCollision();
                    BuildWayPoints();
                    rebuildCollision = false;
                }

                applyChanges = false;
            }
        }

        /// <summary>
        /// Forces opaque colours and then bakes in a fixed order. The surrounding heightfield,
        /// index 1, must exist before the track heightfield, index 0, because the track pass binds
        /// heightTextures[1] as PerimeterTextureHS. The editor-only map is reloaded from file and
        /// baked without smoothing. The calls report progress from 70 to 85.
        /// </summary>
        internal void GenerateTextures()
        {
            SetAlpha(1.0f);

            if (tf.RunningInTrackEditor)
            {
                LoadTexture(strHeightTextureNames[0], out heightTextures[2]);
                GenerateTexture(ref heightTextures[2], RenderType.TextureHeightfield, false, false, 0, heights[2]);
            }

            tf.Progress(70, "heightTextures[1]");
            GenerateTexture(ref heightTextures[1], RenderType.TextureHeightfield, false, true, numSmoothPasses, heights[1]);
            tf.Progress(75, "heightTextures[0]");
            GenerateTexture(ref heightTextures[0], RenderType.TextureHeightfield, true, false, numSmoothPasses, heights[0]);
            tf.Progress(80, "mainTextures[1]");
            GenerateTexture(ref mainTextures[1], RenderType.TextureGlobal, false, false, 0, null);
            tf.Progress(85, "mainTextures[0]");
            GenerateTexture(ref mainTextures[0], RenderType.TextureGlobal, true, false, 0, null);
        }

        /// <summary>
        /// Set by callers when edits are pending; Join clears it after processing.
        /// </summary>
        internal bool applyChanges;

        /// <summary>
        /// Each handle starts from its first waypoint, builds every segment toward the next
        /// segment's waypoint (the last one toward the handle's own waypoint), and then joins the
        /// next handle with a spline. After the last handle the join goes back to the chrono-line
        /// handle, closing the loop; with no chrono line the track stays open. Every handle needs
        /// at least one segment. The final Render flushes any remaining rows.
        /// </summary>
        internal void Build()
        {
            TF.D3DPERF_BeginEvent(0xFFFFFFFF, "Building");

            // find chrono line
            int chronoLineHandle = -1;
            for (int i = 0; i < handles.Count; i++)
            {
                if (handles[i].wayPoint.chronoLine)
                {
                    chronoLineHandle = i;
                    break;
                }
            }

            lastNormal = Vector3.UnitZ;
            for (int i = 0; i < handles.Count; i++)
            {
                Handle handle1 = handles[i];
                int j;
                Start(handle1.FirstWayPoint);

                for (j = 0; j < handle1.segments.Count - 1; ++j)
                {
                    BuildSegment(handle1.segments[j], handle1.segments[j + 1].wayPoint);
                }
                BuildSegment(handle1.segments[handle1.segments.Count - 1], handle1.wayPoint);

                // For example, with three handles and the chrono line on handle 1, the joins are
                // 0→1, 1→2 and 2→1; Collision mode skips joins, so only segments get trimeshes.
                int k = i + 1;
                if (k == handles.Count)
                {
                    k = chronoLineHandle;
                }
                if ((k != -1) && (renderType != RenderType.Collision))
                {
                    Handle handle2 = handles[k];
                    BuildHandle(handle1, handle2);
                }
            }

            Render();

            TF.D3DPERF_EndEvent();
        }

        /// <summary>
        /// Maps a sample index 0-27 along a segment to a height factor. Straight rises linearly,
        /// from 0 at point 0 to 27/27 = 1 at point 27. Other types read the table; for example type
        /// 1 at point 13 gives 45.8 × 0.02 = 0.916.
        /// </summary>
        internal float GetHeight(ProfileType type, int point)
        {
            switch (type)
            {
                case ProfileType.Straight:
                    return point / 27.0f;

                default:
                    return pProfile[(int)type][point] * PROFILE_MULTIPLIER;
            }
        }

        /// <summary>
        /// Thirty profile rows of 28 samples each; rows 0 and 16 to 19 are allocated zero-filled
        /// and so add no bump.
        /// </summary>
        private static float[][] pProfile;

        static DirtBike()
        {
            pProfile = new float[30][];
            pProfile[0] = new float[PROFILE_NUMPOINTS];
            pProfile[1] = new float[] { 0f, 1.3f, 3.3f, 6f, 9.5f, 14f, 19f, 23.8f, 28.3f, 33f, 37.8f, 41.8f, 44.5f, 45.8f, 45.8f, 44.5f, 41.8f, 37.8f, 33f, 28.3f, 23.8f, 19f, 14f, 9.5f, 6f, 3.3f, 1.3f, 0f };
            pProfile[2] = new float[] { 0f, 0.3f, 1.5f, 4f, 7.5f, 12.3f, 18.8f, 27f, 35.3f, 41.3f, 44.3f, 45.3f, 45.8f, 45.8f, 45f, 43.8f, 41.8f, 39f, 36f, 33f, 30f, 27f, 24.3f, 21.8f, 19f, 16f, 13f, 10f };
            pProfile[3] = new float[] { 0f, 1.3f, 4f, 8.8f, 15.3f, 24f, 33.3f, 40.3f, 44.3f, 45.8f, 46f, 46f, 46f, 46f, 45f, 42.3f, 38.8f, 35f, 31.3f, 27.8f, 24.3f, 20.8f, 17f, 13.3f, 9.8f, 6.3f, 3f, 0f };
            pProfile[4] = new float[] { 0f, 0.3f, 1f, 2f, 2.8f, 3.5f, 5f, 6.8f, 8.3f, 10f, 12f, 14f, 16f, 18.3f, 20.8f, 23.3f, 25.8f, 28.3f, 30.8f, 33.3f, 35.8f, 38.3f, 40.8f, 42.5f, 43.3f, 44f, 44.8f, 45f };
            pProfile[5] = new float[] { 0f, 0.3f, 0.8f, 1.5f, 2.8f, 4f, 5.3f, 7.3f, 9.8f, 13f, 18f, 23.3f, 27f, 30f, 33f, 35.8f, 38f, 40f, 42f, 43.8f, 44.8f, 45f, 45f, 45f, 45f, 45f, 45f, 45f };
            pProfile[6] = new float[] { 0f, 0.3f, 0.8f, 1.3f, 1.8f, 2.3f, 3f, 4f, 5f, 6.3f, 7.8f, 9f, 10f, 11.5f, 13.8f, 16f, 18.3f, 21f, 24f, 27.3f, 31f, 35f, 38.8f, 41.8f, 43.8f, 44.8f, 45f, 45f };
            pProfile[7] = new float[] { 0f, 0f, 0.3f, 0.8f, 1f, 1.3f, 1.8f, 2.3f, 2.8f, 3f, 3.3f, 4f, 5f, 6.3f, 7.8f, 9.3f, 11f, 13f, 15.5f, 19f, 23.5f, 29.5f, 35.8f, 40f, 42.5f, 44f, 45f, 46f };
            pProfile[8] = new float[] { 0f, 0f, 0f, 0.3f, 0.8f, 1f, 1f, 1.3f, 1.8f, 2.3f, 3f, 3.8f, 4.3f, 5f, 6.3f, 7.8f, 9.3f, 10.8f, 12.3f, 14f, 16.3f, 18.8f, 21.3f, 24.5f, 29f, 34f, 39f, 44f };
            pProfile[9] = new float[] { 0f, 4.3f, 9.3f, 14.8f, 19.8f, 23.5f, 26.3f, 28.8f, 31f, 33f, 34.8f, 36.3f, 37.8f, 39.3f, 40.8f, 41.8f, 42.3f, 42.8f, 43.3f, 43.8f, 44.3f, 44.8f, 45f, 45f, 45f, 45f, 45f, 45f };
            pProfile[10] = new float[] { 0f, 0f, 0.3f, 0.8f, 1f, 1.3f, 1.8f, 2f, 2.3f, 3f, 4f, 4.8f, 5.3f, 6f, 7.3f, 9f, 11f, 13.3f, 15.8f, 18.3f, 21f, 24f, 27.3f, 31f, 35.5f, 40.3f, 43.8f, 46f };
            pProfile[11] = new float[] { 0f, 0.3f, 1.3f, 2.8f, 4.3f, 6f, 8f, 10.3f, 12.8f, 15f, 17.3f, 19.8f, 22f, 24.3f, 26.8f, 29f, 31.3f, 33.8f, 36f, 38f, 40.3f, 42.5f, 44f, 45f, 45.8f, 46f, 46f, 46f };
            pProfile[12] = new float[] { 0f, 0f, 0.3f, 0.8f, 1f, 1.3f, 2f, 3f, 4f, 5f, 6.3f, 8f, 10.3f, 13f, 16.5f, 21f, 25.8f, 30.3f, 34.3f, 37f, 39f, 40.8f, 42.3f, 43.8f, 44.8f, 45.3f, 45.8f, 46f };
            pProfile[13] = new float[] { 0f, 1f, 2.5f, 5f, 8.5f, 12.8f, 18.3f, 25.8f, 33.3f, 38.8f, 42.3f, 44f, 45f, 45.8f, 45.8f, 45f, 44f, 42f, 38.3f, 32.8f, 25.3f, 17.8f, 12.3f, 8.3f, 5f, 2.5f, 1f, 0f };
            pProfile[14] = new float[] { 0f, 1.3f, 3f, 5.3f, 8.3f, 12.5f, 18f, 24f, 30f, 35.8f, 40.5f, 43.8f, 45.5f, 45.5f, 43.5f, 40f, 36f, 32.3f, 28.8f, 25f, 21f, 17f, 13.3f, 9.8f, 6.5f, 3.8f, 1.5f, 0f };
            pProfile[15] = new float[] { 0f, 0f, 0.3f, 0.8f, 1f, 1.3f, 2f, 2.8f, 3.5f, 5f, 7.3f, 10f, 13f, 16.3f, 19.8f, 23f, 26.3f, 29.8f, 32.8f, 35f, 37f, 39f, 41f, 42.8f, 43.8f, 44.3f, 44.8f, 45f };
            pProfile[16] = new float[PROFILE_NUMPOINTS];
            pProfile[17] = new float[PROFILE_NUMPOINTS];
            pProfile[18] = new float[PROFILE_NUMPOINTS];
            pProfile[19] = new float[PROFILE_NUMPOINTS];
            pProfile[20] = new float[] { 0f, 2.9f, 8.9f, 18.5f, 29.7f, 39.2f, 44.3f, 45.2f, 42f, 34.4f, 23.9f, 13.5f, 5.4f, 1.1f, 0.9f, 5f, 12.9f, 23.5f, 34.3f, 41.8f, 45f, 44.4f, 39.6f, 30.3f, 19f, 9.3f, 3f, 0f };
            pProfile[21] = new float[] { 0f, 0.5f, 2.1f, 5f, 8.7f, 13.2f, 18.3f, 24.3f, 30.9f, 36.6f, 40.5f, 43.1f, 44.8f, 45.9f, 45.9f, 44.8f, 43.2f, 40.7f, 36.3f, 30.8f, 24.9f, 18.9f, 13.4f, 8.7f, 5f, 2.1f, 0.5f, 0f };
            pProfile[22] = new float[] { 0f, 0f, 0.2f, 0.6f, 1.5f, 2.9f, 4.4f, 6f, 8f, 10.2f, 12.6f, 15.2f, 17.9f, 20.7f, 23.9f, 27.2f, 30.5f, 33.5f, 36f, 38.3f, 40.2f, 41.8f, 43.1f, 44f, 44.9f, 45.6f, 46.1f, 46.2f };
            pProfile[23] = new float[] { 0f, -0.2f, -0.6f, -1.4f, -2.3f, -3.2f, -4.2f, -5.6f, -7.5f, -10.1f, -12.8f, -15.6f, -18.8f, -22.1f, -25.2f, -28.2f, -31.1f, -33.6f, -36f, -38.3f, -40.2f, -41.8f, -43.3f, -44.7f, -45.6f, -46.1f, -46.2f, -46.2f };
            pProfile[24] = new float[] { 0f, 0f, 0.2f, 0.6f, 1.2f, 1.8f, 2.6f, 3.6f, 4.8f, 6.2f, 7.7f, 9.1f, 10.6f, 12.3f, 14.3f, 16.4f, 18.5f, 20.6f, 22.8f, 25.2f, 27.8f, 30.5f, 33.2f, 35.8f, 38.6f, 41.4f, 44.4f, 47.4f };
            pProfile[25] = new float[] { 0f, 3f, 6f, 9f, 11.9f, 14.6f, 17.3f, 19.8f, 22.2f, 24.5f, 26.4f, 28.2f, 30f, 31.7f, 32.8f, 33.8f, 34.7f, 35.6f, 36.5f, 37.3f, 38.3f, 39f, 39.6f, 40.2f, 40.7f, 40.8f, 41f, 41.4f };
            pProfile[26] = new float[] { 0f, -0.5f, -0.6f, -0.8f, -1.2f, -1.8f, -2.4f, -3.2f, -4.1f, -4.8f, -5.6f, -6.5f, -7.4f, -8.4f, -9.8f, -11.4f, -13.1f, -14.7f, -16.8f, -19.1f, -21.3f, -23.9f, -26.6f, -29.3f, -32.1f, -35.3f, -38.4f, -41.4f };
            pProfile[27] = new float[] { 0f, -2.8f, -5.7f, -8.7f, -11.6f, -14.3f, -17f, -19.7f, -22.2f, -24.6f, -26.9f, -28.8f, -30.6f, -32.6f, -34.7f, -36.6f, -38.3f, -39.8f, -41.3f, -42.6f, -43.8f, -44.9f, -45.6f, -46.2f, -46.8f, -47.3f, -47.4f, -47.4f };
            pProfile[28] = new float[] { 0f, 3.9f, 8.4f, 12.8f, 16.5f, 19.8f, 22.5f, 24.8f, 26.6f, 27.9f, 29f, 30f, 30.9f, 31.2f, 31.2f, 31.1f, 30.6f, 29.7f, 28.2f, 26.7f, 25.2f, 23f, 20.1f, 16.7f, 12.8f, 8.9f, 4.5f, -0.6f };
            pProfile[29] = new float[] { 0f, 7.2f, 19.7f, 34.3f, 43f, 43.2f, 34.8f, 20.1f, 7.4f, 2.4f, 6.3f, 18.5f, 33.3f, 42.6f, 43.7f, 35.8f, 21.3f, 8.3f, 2.6f, 5.7f, 17.4f, 32.4f, 42.3f, 43.7f, 35.8f, 21.3f, 8.3f, 0f };
        }

        /// <summary>
        /// Emits one cross-section row of four vertices in the waypoint's local X: outer right
        /// (half width + smooth), inner right, inner left, outer left. Banking and the waypoint
        /// height are then applied. For example width 1500 with smooth 0 in Scene mode gives hWidth
        /// 750 and hSmooth max(0, 300) = 300, so X = 1050, 750, -750, -1050. TextureGlobal ignores
        /// smooth and widens the row: 1050 and 1350.
        /// </summary>
        internal void BuildVertices(WayPoint wayPoint, bool triangles)
        {
            int i;

            float hWidth = wayPoint.width * 0.5f;
            float hSmooth = 0;
            if (renderType == RenderType.TextureGlobal)
            {
                hWidth += RENDER_EXTRA_WIDTH;
            }
            else
            {
                hSmooth = wayPoint.smooth;
            }
            hSmooth = System.Math.Max(hSmooth, RENDER_SMOOTH);

            Vector3[] vPos = new Vector3[4];
            vPos[0] = new Vector3(+hWidth + hSmooth, 0, 0);
            vPos[1] = new Vector3(+hWidth, 0, 0);
            vPos[2] = new Vector3(-hWidth, 0, 0);
            vPos[3] = new Vector3(-hWidth - hSmooth, 0, 0);

            // Banking:
            // Translate to the origin
            Matrix trans = wayPoint.transform;
            // The translation is removed so the banking rotation turns the row around the waypoint
            // itself rather than the world origin. The multiply order applies the Y rotation in
            // the waypoint's local frame before its own orientation.
            Vector3 origin = trans.Translation;
            trans.Translation = Vector3.Zero;

            Matrix mat2 = Matrix.CreateRotationY(wayPoint.banking * (float)Math.PI / 180);
            trans = Matrix.Multiply(mat2, trans);

            // Translate back.
            trans.Translation += origin;
            // Height is added in world Z after banking, so it lifts the whole row without tilting
            // it.
            trans.Translation += new Vector3(0, 0, wayPoint.height);

            // Transform the vertices.
            V[vertexPos].position = Vector3.Transform(vPos[0],
                                                      trans);
            V[vertexPos + 1].position = Vector3.Transform(vPos[1],
                                                          trans);
            V[vertexPos + 2].position = Vector3.Transform(vPos[2],
                                                          trans);
            V[vertexPos + 3].position = Vector3.Transform(vPos[3],
                                                          trans);

            // Grows the bounds that Height and GenerateTexture's heightfield clear value depend
            // on.
            if (boundingVolume)
            {
                boundingVolumeMin = Vector3.Min(boundingVolumeMin, V[vertexPos].position);
                boundingVolumeMax = Vector3.Max(boundingVolumeMax, V[vertexPos].position);
                boundingVolumeMin = Vector3.Min(boundingVolumeMin, V[vertexPos + 1].position);
                boundingVolumeMax = Vector3.Max(boundingVolumeMax, V[vertexPos + 1].position);
            }

            // WayPoints rendering.
            if (renderType == RenderType.WayPoints)
            {
                wayPoints.Add(wayPoint);
                vertexPos = 0;
                indexPos = 0;
                return;
            }

            // Determine Alpha values.
            Color c1, c2;
            // Inner vertices get the opaque colour and outer vertices the transparent twin; the
            // colour interpolates between them to fade the edges.
            if (renderType == RenderType.TextureHeightfield)
            {
                c1 = colorH1A;
                c2 = colorH10;
            }
            else
            {
                c1 = colorT1A;
                c2 = colorT10;
            }

            // Determine color.
            V[vertexPos].color = c2;
            V[vertexPos + 1].color = c1;
            V[vertexPos + 2].color = c1;
            V[vertexPos + 3].color = c2;

            // Stitched rows connect to the previous row, so the caller must have emitted an
            // unstitched row first, as BuildSegment and BuildHandle do. The normal uses the row's
            // across vector and the vector back to the previous row's inner right vertex, at
            // vertexPos - 3.
            if (triangles)
            {
                // Determine normal.
                if (renderType == RenderType.Scene)
                {
                    Vector3 vect1 = V[vertexPos + 2].position - V[vertexPos + 1].position;
                    Vector3 vect2 = V[vertexPos - 3].position - V[vertexPos + 1].position;
                    Vector3 normal = Vector3.Cross(vect1, vect2);
                    // The threshold is applied to the unnormalised cross product, so nearly
                    // degenerate rows keep the previous normal instead of producing an unstable
                    // one; all four vertices of a row share it.
                    if (normal.Length() > 1)
                    {
                        normal.Normalize();
                        lastNormal = normal;
                    }
                    for (i = 0; i < 4; ++i)
                    {
                        V[vertexPos + i].normal = lastNormal;
                    }
                }

                // Construction of the triangles.
                int first = vertexPos;
                // Builds three quads between this row and the previous one, two triangles each, 18
                // indices per row. For the second row (vertexPos 4) the indices are 0,4,1 1,4,5,
                // then 1,5,2 2,5,6, then 2,6,3 3,6,7.
                for (i = 0; i < 3; ++i)
                {
                    I[indexPos] = (ushort)(first - 4);
                    I[indexPos + 1] = (ushort)(first + 4 - 4);
                    I[indexPos + 2] = (ushort)(first + 1 - 4);
                    I[indexPos + 3] = (ushort)(first + 1 - 4);
                    I[indexPos + 4] = (ushort)(first + 4 - 4);
                    I[indexPos + 5] = (ushort)(first + 5 - 4);
                    indexPos += 6;
                    ++first;
                }
            }
            else
            {
                // An unstitched row gets no indices and so starts a new strip, reusing the last
                // normal.
                for (i = 0; i < 4; ++i)
                {
                    V[vertexPos + i].normal = lastNormal;
                }
            }

            vertexPos += 4;
        }

        /// <summary>
        /// World size of one heightfield node. ReadFromStream derives it as length /
        /// numNodesPerSideBeforeCreation, e.g. 51200 / 512 = 100, and CreateTerrain computes length
        /// back from it.
        /// </summary>
        internal float nodeLength = 100.0f;

        /// <summary>
        /// Walks the recorded waypoint polyline and emits a new point every BAJA_DIST_WAYPOINTS,
        /// interpolating position, direction and the scalar fields, with fractionalPart carrying
        /// leftover distance into the next span. With spans of 250 and 120, points fall at 0, 100
        /// and 200 of the first span, then at 50 of the second, and 30 carries on. A zero-length
        /// span emits nothing and avoids dividing by zero.
        /// </summary>
        private void ResampleWayPoints()
        {
            List<WayPoint> newWayPoints = new List<WayPoint>();

            float fractionalPart = 0;
            bool chronoLine = false;
            bool foundChronoLine = false;

            for (int j = 0; j < wayPoints.Count - 1; j++)
            {
                float distance = (GetWayPoint(j + 1).Pos - GetWayPoint(j).Pos).Length();

                // Any chrono flag met on an original waypoint is moved onto the next emitted
                // point; once one point has taken it, later flags are ignored, so the resampled
                // list has at most one chrono-line point.
                if (!foundChronoLine)
                {
                    chronoLine |= GetWayPoint(j).chronoLine;
                }

                while (fractionalPart >= 0 && fractionalPart < distance)
                {
                    WayPoint wp = new WayPoint();

                    float u = fractionalPart / distance;

                    wp.Pos = wayPoints[j].Pos + (GetWayPoint(j + 1).Pos - GetWayPoint(j).Pos) * u;

                    wp.Dir = wayPoints[j].Dir + (GetWayPoint(j + 1).Dir - GetWayPoint(j).Dir) * u;
                    // The blended direction is renormalised because a linear mix of two unit
                    // vectors is shorter than 1 whenever they differ.
                    wp.Dir.Normalize();

                    wp.width = wayPoints[j].width + (GetWayPoint(j + 1).width - GetWayPoint(j).width) * u;
                    wp.smooth = wayPoints[j].smooth + (GetWayPoint(j + 1).smooth - GetWayPoint(j).smooth) * u;
                    wp.banking = wayPoints[j].banking + (GetWayPoint(j + 1).banking - GetWayPoint(j).banking) * u;
                    wp.height = wayPoints[j].height + (GetWayPoint(j + 1).height - GetWayPoint(j).height) * u;
                    wp.diffuseAlpha = wayPoints[j].diffuseAlpha + (GetWayPoint(j + 1).diffuseAlpha - GetWayPoint(j).diffuseAlpha) * u;
                    wp.heightAlpha = wayPoints[j].heightAlpha + (GetWayPoint(j + 1).heightAlpha - GetWayPoint(j).heightAlpha) * u;

                    wp.chronoLine = chronoLine;
                    foundChronoLine |= chronoLine;
                    chronoLine = false;

                    newWayPoints.Add(wp);
                    fractionalPart += BAJA_DIST_WAYPOINTS;
                }

                fractionalPart -= distance;
            }

            wayPoints = newWayPoints;
            // The chrono-line index must be recomputed because resampling changed every index.
            ComputeChronoLineWaypointId();
        }

        /// <summary>
        /// Queues a transparent quad covering the whole terrain at Z = 0. Its indices are absolute
        /// 0-3, so it relies on being written right after the cursors were reset; in
        /// GenerateTexture it is the first thing queued.
        /// </summary>
        private void BuildBackground()
        {
            V[vertexPos + 0].position = new Vector3(0, 0, 0);
            V[vertexPos + 1].position = new Vector3(length, 0, 0);
            V[vertexPos + 2].position = new Vector3(0, length, 0);
            V[vertexPos + 3].position = new Vector3(length, length, 0);
            V[vertexPos + 0].color = new Color(0, 0, 0, 0);
            V[vertexPos + 1].color = new Color(0, 0, 0, 0);
            V[vertexPos + 2].color = new Color(0, 0, 0, 0);
            V[vertexPos + 3].color = new Color(0, 0, 0, 0);
            I[indexPos + 0] = 0;
            I[indexPos + 1] = 2;
            I[indexPos + 2] = 1;
            I[indexPos + 3] = 1;
            I[indexPos + 4] = 2;
            I[indexPos + 5] = 3;
            indexPos += 6;
            vertexPos += 4;
        }

        /// <summary>
        /// Blurs by ping-ponging between two render targets: each pass flips currentRenderTarget,
        /// draws into it, and samples the other one. With an even number of passes the result ends
        /// in the target it started from, for example 10 passes starting at 1 end at 1.
        /// </summary>
        private void Smooth(RenderTarget2D[] renderTargets, ref int currentRenderTarget, int numSmoothPasses)
        {
            for (int i = 0; i < numSmoothPasses; ++i)
            {
                currentRenderTarget ^= 1;
                graphicsDevice.SetRenderTarget(renderTargets[currentRenderTarget]);
                effect.CurrentTechnique = effect.Techniques["SmoothHS"];
                effect.Parameters["TerrainLength"].SetValue(new Vector2(length, length));
                effect.Parameters["TrackTextureHS"].SetValue(renderTargets[currentRenderTarget ^ 1]);
                BuildBackground();
                Render();
            }
        }

        /// <summary>
        /// Bakes one texture from a top-down orthographic camera over the whole terrain, into a
        /// numNodesPerSide-square target. The steps are: seed with a clear or the previous texture,
        /// draw the track, smooth and wrap heightfields, then turn the result into a texture. For
        /// heightfields it also runs the FlipH pass and reads the floats into hh, which must hold
        /// numNodesPerSide² values. The caller's texture reference is replaced.
        /// </summary>
        private void GenerateTexture(ref Texture2D texture, RenderType renderType, bool buildTrack, bool wrap, int numSmoothPasses, float[] hh)
        {
            // Save the viewport.
            Viewport viewportBak = tf.GraphicsDevice.Viewport;

            tf.SetupRenderStates();
            SetRenderType(renderType, buildTrack, false);

            // Set view/projection.
            float distance = length;
            Vector3 lookAt = new Vector3(distance * 0.5f, distance * 0.5f, 0);
            float frontToBack = distance * 2;
            // For length 51200 the camera sits 51200 above the centre, covers ±25600 in X and Y,
            // and the depth range runs from 102400 / 1000 = 102.4 to 102400.
            Matrix projection = Matrix.CreateOrthographicOffCenter(-distance / 2, distance / 2,
                                                                   -distance / 2, distance / 2,
                                                                   frontToBack / BAJA_DIST_FRONT_TO_BACK, frontToBack);
            Matrix view = Matrix.CreateLookAt(new Vector3(lookAt.X, lookAt.Y, lookAt.Z + distance),
                                              new Vector3(lookAt.X, lookAt.Y, lookAt.Z), Vector3.UnitY);

            effect.Parameters["ViewProjection"].SetValue(Matrix.Multiply(view, projection));

            // Target the render target.
            int width = 0;
            int height = 0;
            int currentRenderTarget = 0;
            RenderTarget2D[] renderTargets = new RenderTarget2D[2];

            // Heightfields get two single-float targets without mipmaps for ping-pong passes;
            // colour bakes use one mipmapped colour target.
            if (renderType == RenderType.TextureHeightfield)
            {
                width = numNodesPerSide;
                height = width;

                for (int i = 0; i < 2; ++i)
                {
                    renderTargets[i] = new RenderTarget2D(graphicsDevice, width, height, false, SurfaceFormat.Single, DepthFormat.None);
                }
            }
            else
            {
                width = numNodesPerSide;
                height = width;
                renderTargets[0] = new RenderTarget2D(graphicsDevice, width, height, true, SurfaceFormat.Color, DepthFormat.None);
            }
            graphicsDevice.SetRenderTarget(renderTargets[0]);

            tf.GraphicsDevice.RasterizerState = TF.GetRasterizerState(CullMode.None);

            if (texture == null)
            {
                if (renderType == RenderType.TextureHeightfield)
                {
                    // The clear value encodes where Z = 0 lies between the track's lowest and
                    // highest points; for example min Z -200 and max Z 800 give a brightness of
                    // 0.2.
                    float brightness = -boundingVolumeMin.Z / Height;
                    graphicsDevice.Clear(ClearOptions.Target, Grey(brightness, 0), 0, 0);
                }
                else
                {
                    Color color = colorOT;
                    // Masking off the top byte zeroes alpha, since XNA packs alpha in the high
                    // byte of PackedValue.
                    color.PackedValue &= 0x00FFFFFF;
                    graphicsDevice.Clear(ClearOptions.Target, color, 0, 0);
                }
            }
            else
            {
                if (renderType == RenderType.TextureHeightfield)
                {
                    effect.Parameters["TerrainLength"].SetValue(new Vector2(length, length));
                    effect.Parameters["HeightMapUnitHeight"].SetValue(this.heightMapUnitHeight);
                    // In track mode the background quad is only queued here and is drawn together
                    // with the track geometry by Build's final Render; in surrounding mode it is
                    // drawn immediately.
                    if (buildTrack)
                    {
                        effect.Parameters["TrackTextureH"].SetValue(texture);
                        effect.Parameters["PerimeterTextureHS"].SetValue(heightTextures[1]);
                        BuildBackground();
                    }
                    else
                    {
                        effect.Parameters["PerimeterTextureH"].SetValue(texture);
                        BuildBackground();
                        Render();
                    }
                }
                else
                {
                    tf.spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone);
                    Color color = Color.White;
                    // For these track types the stretched previous colour texture is drawn with
                    // alpha 0, so only its RGB reaches the target.
                    if (trackType == TrackType.Motocross || trackType == TrackType.HyperCross)
                    {
                        color.PackedValue &= 0x00FFFFFF;
                    }
                    tf.spriteBatch.Draw(texture, new Rectangle(0, 0, width, height), null, color, 0, Vector2.Zero, SpriteEffects.None, 0);
                    tf.spriteBatch.End();
                }
                texture = null;
            }

            // Draw track.
            if (buildTrack)
            {
                // The heightfield track is drawn twice from the same geometry. Build draws it with
                // TrackH and keeps the buffers, then the TrackHS pass samples that result and
                // redraws the geometry in reversed order. The other track type only flushes
                // whatever is queued.
                if (trackType == TrackType.Motocross || trackType == TrackType.HyperCross)
                {
                    if (renderType == RenderType.TextureHeightfield)
                    {
                        preserveBuffersAfterRender = true;
                        Build();
                        preserveBuffersAfterRender = false;

                        currentRenderTarget ^= 1;
                        graphicsDevice.SetRenderTarget(renderTargets[currentRenderTarget]);
                        effect.CurrentTechnique = effect.Techniques["TrackHS"];
                        effect.Parameters["TrackTextureHS"].SetValue(renderTargets[currentRenderTarget ^ 1]);
                        reverseRenderOrderOfTrack = true;
                        Render();
                        reverseRenderOrderOfTrack = false;
                    }
                    else
                    {
                        Build();
                    }
                }
                else
                {
                    Render();
                }
            }

            if (renderType == RenderType.TextureHeightfield)
            {
                // Perform several smoothing passes.
                Smooth(renderTargets, ref currentRenderTarget, numSmoothPasses);

                // Only the surrounding heightfield requests wrapping; GenerateTextures passes true
                // only for heightTextures[1].
                if (wrap)
                {
                    currentRenderTarget ^= 1;
                    graphicsDevice.SetRenderTarget(renderTargets[currentRenderTarget]);
                    effect.CurrentTechnique = effect.Techniques["WrapH"];
                    effect.Parameters["PerimeterTextureHS"].SetValue(renderTargets[currentRenderTarget ^ 1]);
                    BuildBackground();
                    Render();
                }
            }

            // Restores the default rasterizer state after the CullNone state the bake passes
            // needed.
            graphicsDevice.RasterizerState = TF.GetRasterizerState();

            // Copy the render target to a new texture.
            graphicsDevice.SetRenderTarget(null);
            // Binding the back buffer changes the viewport, so the saved one is restored.
            tf.GraphicsDevice.Viewport = viewportBak;

            TF.D3DPERF_BeginEvent(0xFFFFFFFF, "texture = renderTargets[currentRenderTarget]");

            texture = renderTargets[currentRenderTarget];

            TF.D3DPERF_EndEvent();

            // The final target becomes the caller's texture through CreateManagedTexture.
            texture = TF.CreateManagedTexture(graphicsDevice, texture, false);

            // The FlipH technique draws the finished target into the other one, and that result is
            // what is read back into hh for CPU lookups; the target is disposed afterwards. Colour
            // bakes skip this because they pass no array.
            if (renderType == RenderType.TextureHeightfield)
            {
                currentRenderTarget ^= 1;
                graphicsDevice.SetRenderTarget(renderTargets[currentRenderTarget]);
                effect.CurrentTechnique = effect.Techniques["FlipH"];
                effect.Parameters["TrackTextureHS"].SetValue(renderTargets[currentRenderTarget ^ 1]);
                BuildBackground();
                Render();

                graphicsDevice.SetRenderTarget(null);
                tf.GraphicsDevice.Viewport = viewportBak;

                renderTargets[currentRenderTarget].GetData(hh);
                renderTargets[currentRenderTarget].Dispose();
            }
        }

        /// <summary>
        /// Placed mesh instances, created by ReadFromStream and AddMesh; CreateTerrain drops each
        /// one onto the terrain height plus its DeltaHeight.
        /// </summary>
        public List<global::GalteZo.SkinnedModel.Mesh> meshes = new List<global::GalteZo.SkinnedModel.Mesh>();
        /// <summary>
        /// Ordered control handles of the track; Build joins consecutive ones and closes the loop
        /// back to the chrono-line handle.
        /// </summary>
        public List<Handle> handles = new List<Handle>();

        /// <summary>
        /// Records which layout CreateBuffers last built, so drawTerrainBlock uses matching vertex
        /// and index counts.
        /// </summary>
        private bool bufferWithSkirt = true;

        private StringBuilder stringBuilder = new StringBuilder();

        ~DirtBike()
        {
        }

        internal ViewFrustum viewFrustum = new ViewFrustum();
        /// <summary>
        /// Splines reused by BuildHandle for position, (width, smooth, banking) and (height,
        /// diffuseAlpha, heightAlpha), all keyed by the same arc length; they are cleared at the
        /// start of each join.
        /// </summary>
        private SplineCurve positions = new SplineCurve();
        private SplineCurve parametersA = new SplineCurve();
        private SplineCurve parametersB = new SplineCurve();

        /// <summary>
        /// Four-byte header written first by WriteToStream and compared byte by byte by
        /// ReadFromStream.
        /// </summary>
        private byte[] FILETYPE = { (byte)'t', (byte)'r', (byte)'a', (byte)'\0' };

        /// <summary>
        /// Reset runs before the effects load, so defaults exist even if loading fails. The track
        /// vertex and index buffers are allocated once at fixed sizes. rc may be null;
        /// CreateTerrain and ReadFromStream then skip scene, physics and mesh work.
        /// </summary>
        internal DirtBike(GalteZo tf, RaceScene rc)
        {
            this.tf = tf;
            this.rc = rc;

            graphicsDevice = tf.GraphicsDevice;

            trackType = TrackType.Motocross;
            Reset();

            effect = tf.SafeLoad<Effect>("DirtBike");
            effect.CurrentTechnique = effect.Techniques["Scene"];
            alphaMap = tf.SafeLoad<Texture2D>("Textures/AlphaMap");
            arrowTexture = tf.SafeLoad<Texture2D>("Textures/Arrow");

            VB = new VertexBuffer(graphicsDevice, new VertexDeclaration(VertexPositionNormalColor.VertexElements), VB_SIZE, BufferUsage.None);
            IB = new IndexBuffer(graphicsDevice, IndexElementSize.SixteenBits, IB_SIZE, BufferUsage.None);
        }

        /// <summary>
        /// Both flags are set only around the double heightfield track pass in GenerateTexture and
        /// cleared right after it.
        /// </summary>
        private bool preserveBuffersAfterRender = false;
        private bool reverseRenderOrderOfTrack = false;

        private void Render()
        {
            Render(null);
        }

        private RaceScene rc;

        /// <summary>
        /// Loaded by CreateTerrain only when rc exists; DrawTerrain, SetupViewProjection,
        /// BakeShadowMap and DrawSkidMarks all use it.
        /// </summary>
        private Effect terrainEffect;
        
        private VertexPosition[] terrainV;
        private ushort[] terrainI;
        private IndexBuffer terrainIB;
        private VertexBuffer terrainVB;
        /// <summary>
        /// Vertex buffer sized to the node grid, drawn as a two-triangle strip by BakeShadowMap.
        /// </summary>
        private VertexBuffer fullScreenVB;

        /// <summary>
        /// Negative ids clamp to 0. On a closed track, ids past the end wrap into the loop that
        /// starts at the chrono-line waypoint, so earlier waypoints form a lead-in that is not
        /// revisited. With 100 waypoints and the chrono line at 10, 105 becomes 15 and 250 becomes
        /// 70. On an open track, ids past the end clamp to the last waypoint.
        /// </summary>
        internal int GetWayPointId(int wayPointId)
        {
            if (wayPointId < 0)
            {
                wayPointId = 0;
            }
            if (TrackIsClosed)
            {
                while (wayPointId >= NumWayPoints)
                {
                    wayPointId -= NumWayPoints - ChronoLineWaypointId;
                }
            }
            else
            {
                if (wayPointId >= NumWayPoints)
                {
                    wayPointId = NumWayPoints - 1;
                }
            }
            return wayPointId;
        }

        internal WayPoint GetWayPoint(int wayPointId)
        {
            return wayPoints[GetWayPointId(wayPointId)];
        }

        /// <summary>
        /// Before CreateTerrain only the field changes; CreateTerrain then passes it to the new
        /// terrain effect.
        /// </summary>
        public float TileRepeat
        {
            get
            {
                return tileRepeat;
            }
            set
            {
                tileRepeat = value;
                if (terrainEffect != null)
                {
                    terrainEffect.Parameters["NodeLengthUV0"].SetValue(new Vector2(tileRepeat / 1024, tileRepeat / 1024));
                }
            }
        }

        /// <summary>
        /// Fixes the grid size and world length, resets the bounds and rebuilds waypoints so the
        /// bake has valid bounds, then resamples. It allocates the height arrays before baking into
        /// them and grounds meshes, handles or waypoints on the baked heights. Waypoint directions
        /// are recomputed from neighbours three steps back and forward. Scene resources come last
        /// and only when rc exists.
        /// </summary>
        public void CreateTerrain()
        {
            tf.Progress(65, "CreateTerrain");

            numNodesPerSide = numNodesPerSideBeforeCreation;

            length = nodeLength * numNodesPerSide;

            boundingVolumeMin = new Vector3(1.0e+10f, 1.0e+10f, 1.0e+10f);
            boundingVolumeMax = new Vector3(-1.0e+10f, -1.0e+10f, -1.0e+10f);

            BuildWayPoints();

            // From here on the waypoint list is evenly spaced, which the GetWayPoint* helpers
            // assume when they divide distances by BAJA_DIST_WAYPOINTS.
            ResampleWayPoints();

            // GetPowerOfTwo rounds up, so 512 gives shift 9 and mask 511.
            numNodesPerSideShift = GetPowerOfTwo(numNodesPerSide);
            numNodesPerSideMask = numNodesPerSide - 1;

            heights[0] = new float[numNodesPerSide * numNodesPerSide];
            heights[1] = new float[numNodesPerSide * numNodesPerSide];
            if (tf.RunningInTrackEditor)
            {
                heights[2] = new float[numNodesPerSide * numNodesPerSide];
            }

            tf.SetupRenderStates();
            GenerateTextures();

            for (int i = 0; i < meshes.Count; ++i)
            {
                Matrix transform = meshes[i].Transform;
                // Each placed mesh is set onto the terrain height under its XY position, offset by
                // its stored DeltaHeight.
                transform.M43 = GetHeight(transform.M41, transform.M42) + meshes[i].DeltaHeight;
                meshes[i].Transform = transform;
            }
            for (int i = 0; i < tf.meshes.Count; ++i)
            {
                if (tf.meshes[i].IsReference)
                {
                    tf.meshes[i].SetInstanceTransforms();
                }
            }
            // In the editor the handles are snapped to the editor-only height map; in the game the
            // resampled waypoints are snapped to the regular lookup.
            if (tf.RunningInTrackEditor)
            {
                for (int i = 0; i < handles.Count; ++i)
                {
                    Matrix transform = handles[i].Transform;
                    transform.M43 = GetHeight(2, transform.M41, transform.M42);
                    handles[i].Transform = transform;
                }
            }
            else
            {
                for (int i = 0; i < wayPoints.Count; ++i)
                {
                    WayPoint wayPoint = wayPoints[i];
                    Vector3 pos = wayPoint.Pos;
                    pos.Z = GetHeight(pos.X, pos.Y);
                    wayPoint.Pos = pos;
                    wayPoints[i] = wayPoint;
                }
            }

            for (int i = 0; i < wayPoints.Count; ++i)
            {
                WayPoint wayPoint = wayPoints[i];
                // A six-waypoint span smooths the direction; the GetWayPoint clamping or wrapping
                // handles the ends, so on an open track waypoint 0 uses waypoints 0 and 3.
                int prev = i - 3;
                int next = i + 3;
                Vector3 vDir = GetWayPoint(next).Pos - GetWayPoint(prev).Pos;
                vDir.Normalize();
                wayPoint.Dir = vDir;
                wayPoints[i] = wayPoint;
            }

            if (rc != null)
            {
                terrainEffect = tf.SafeLoad<Effect>("Terrain");
                fullScreenVB = global::GalteZo.ShadowMap.CreateVertexBuffer(graphicsDevice, numNodesPerSide, numNodesPerSide);

                CreateBuffers(tf.Render == RenderType2.Plain);
                CreateSkidMarkBuffers();

                terrainEffect.CurrentTechnique = terrainEffect.Techniques["Terrain"];
                // Half-texel offset: for 512 nodes it is ±1 / 1024 ≈ 0.000977.
                terrainEffect.Parameters["HeightOffset"].SetValue(new Vector2(+1.0f, -1.0f) / (float)(2 * numNodesPerSide));
                terrainEffect.Parameters["tileTexture"].SetValue(tileTexture);
                terrainEffect.Parameters["Start"].SetValue(new Vector2(0, 0));
                terrainEffect.Parameters["Scale"].SetValue(1);
                terrainEffect.Parameters["NodeLength"].SetValue(new Vector2(nodeLength, nodeLength));
                terrainEffect.Parameters["NodeLengthUV0"].SetValue(new Vector2(tileRepeat / 1024, tileRepeat / 1024));
                // One texel per node, e.g. 1/512 for 512 nodes, with the V step negated.
                terrainEffect.Parameters["NodeLengthUV1"].SetValue(new Vector2(1.0f / numNodesPerSide, -1.0f / numNodesPerSide));

                // This needs terrainEffect and fullScreenVB, which are created just above.
                RenderStaticMeshesShadows();

                // The physics side receives the same height arrays the CPU lookups use.
                rc.CreateTerrain(heights, length);

                // Create Particle Generator
                ParticleGeneratorParameters particleGeneratorParameters = new ParticleGeneratorParameters();
                particleGeneratorParameters.strTextureName = strParticlesTextureName;
                particleGeneratorParameters.emissionPeriod = 1.0f;
                particleGeneratorParameters.particlesLinearSpeed = new Vector3(0, 0, 50.0f);
                particleGeneratorParameters.particlesLinearSpeedRand = new Vector3(10, 10, 10);
                particleGeneratorParameters.particlesLinearSpeedRand2 = new Vector3(0.5f, 0.5f, 0.5f);
                particleGeneratorParameters.particlesRotSpeed = 0;
                particleGeneratorParameters.particlesRotSpeedRand = 1.0f;
                particleGeneratorParameters.numParticles = 300;
                particleGeneratorParameters.AddKeyFrame(new ParticleKeyFrame(particlesColor, 0, 10, 0.0f));
                particleGeneratorParameters.AddKeyFrame(new ParticleKeyFrame(particlesColor, 0.2f, 50, 0.05f));
                particleGeneratorParameters.AddKeyFrame(new ParticleKeyFrame(particlesColor, 0, 300, 1.5f));

                // Both dust generators are placed at StartLineTransform, the first resampled
                // waypoint.
                DustGenerators[0] = new ParticleGenerator(tf, particleGeneratorParameters, StartLineTransform);
                tf.AddParticleGenerator(DustGenerators[0]);

                particleGeneratorParameters = new ParticleGeneratorParameters();
                particleGeneratorParameters.strTextureName = strParticlesTextureName;
                particleGeneratorParameters.emissionPeriod = 1.0f;
                particleGeneratorParameters.particlesLinearSpeed = new Vector3(0, 100, 50);
                particleGeneratorParameters.particlesLinearSpeedRand = new Vector3(10, 10, 10);
                particleGeneratorParameters.particlesLinearSpeedRand2 = new Vector3(0.5f, 0.5f, 0.5f);
                particleGeneratorParameters.particlesRotSpeed = 0;
                particleGeneratorParameters.particlesRotSpeedRand = 1.0f;
                particleGeneratorParameters.numParticles = 300;
                particleGeneratorParameters.AddKeyFrame(new ParticleKeyFrame(particlesColor, 0, 20, 0.0f));
                particleGeneratorParameters.AddKeyFrame(new ParticleKeyFrame(particlesColor, 0.3f, 100, 0.05f));
                particleGeneratorParameters.AddKeyFrame(new ParticleKeyFrame(particlesColor, 0, 500, 1.5f));

                DustGenerators[1] = new ParticleGenerator(tf, particleGeneratorParameters, StartLineTransform);
                tf.AddParticleGenerator(DustGenerators[1]);

                tf.skyBox.Texture = tf.SafeLoad<TextureCube>(strSkyBoxTextureName);

                if (strLogoTextureName != null)
                {
                    rc.logoTexture = tf.SafeLoad<Texture2D>(strLogoTextureName);
                }
                else
                {
                    rc.logoTexture = null;
                }
            }
        }

        /// <summary>
        /// Uses waypoint 0, which is not necessarily the chrono-line waypoint, and falls back to
        /// identity when no waypoints exist.
        /// </summary>
        public Matrix StartLineTransform
        {
            get
            {
                if (wayPoints.Count > 0)
                {
                    return wayPoints[0].transform;
                }
                else
                {
                    return Matrix.Identity;
                }
            }
        }

        private void Start(WayPoint wayPoint)
        {
            this.currentWayPoint = wayPoint;
        }

        /// <summary>
        /// Records the segment's start transform, emits an unstitched row, then 27 stitched rows.
        /// Each step moves along the waypoint's forward row (M21, M22) by length/27, raises the
        /// base by endHeight/27, adds height × profile on top, and blends width, smooth and banking
        /// toward the next waypoint. For example length 2700 and endHeight 270 give steps of 100
        /// forward and 10 up.
        /// </summary>
        private void BuildSegment(Segment segment, WayPoint nextWayPoint)
        {
            segment.transform = currentWayPoint.transform;
            // A selected segment in Scene mode first flushes everything queued before it, so the
            // later Render(segment) recolours only this segment's rows.
            if ((renderType == RenderType.Scene && segment.selected))
            {
                Render(null);
            }

            BuildVertices(currentWayPoint, false);

            int pointIndex;
            float deltaWidth = (nextWayPoint.width - currentWayPoint.width) / (PROFILE_NUMPOINTS - 1);
            float deltaSmooth = (nextWayPoint.smooth - currentWayPoint.smooth) / (PROFILE_NUMPOINTS - 1);
            float deltaEndHeight = segment.endHeight / (PROFILE_NUMPOINTS - 1.0f);
            float deltaBanking = (nextWayPoint.banking - currentWayPoint.banking) / (PROFILE_NUMPOINTS - 1);
            float deltaLength = segment.length / (PROFILE_NUMPOINTS - 1.0f);

            float height = segment.height;
            // The base height is kept separately so that the profile bump is added fresh at each
            // sample instead of piling up across steps.
            float wayPointTransformM43 = currentWayPoint.transform.M43;

            // The total turn in degrees is split evenly over 27 steps; for example rotation 90
            // turns by about -3.33° per step.
            float rotation = -segment.rotation * (float)Math.PI / 180.0f;
            rotation /= (PROFILE_NUMPOINTS - 1);
            Matrix matrix = Matrix.CreateRotationZ(rotation);

            for (pointIndex = 1; pointIndex < PROFILE_NUMPOINTS; pointIndex++)
            {
                Vector3 vStep = new Vector3(currentWayPoint.transform.M21, currentWayPoint.transform.M22, 0);
                vStep *= deltaLength;

                wayPointTransformM43 += deltaEndHeight + vStep.Z;
                currentWayPoint.transform.M41 += vStep.X;
                currentWayPoint.transform.M42 += vStep.Y;
                currentWayPoint.transform.M43 = wayPointTransformM43 + height * GetHeight(segment.type, pointIndex);
                if (rotation != 0)
                {
                    // Each step turns about a point half a width to one side, with the side chosen
                    // by the turn's sign, so the section bends around one edge instead of its
                    // centre line.
                    Vector3 origin = currentWayPoint.transform.Translation;
                    currentWayPoint.transform.Translation = Vector3.Zero;

                    float hWidth = -currentWayPoint.width / 2;
                    if (rotation < 0)
                    {
                        hWidth *= -1;
                    }
                    Vector3 vRight = currentWayPoint.transform.Right;
                    vRight *= hWidth;
                    currentWayPoint.transform.Translation -= vRight;
                    currentWayPoint.transform = Matrix.Multiply(currentWayPoint.transform, matrix);
                    currentWayPoint.transform.Translation += vRight;
                    currentWayPoint.transform.Translation += origin;
                }

                currentWayPoint.width += deltaWidth;
                currentWayPoint.smooth += deltaSmooth;
                currentWayPoint.banking += deltaBanking;

                BuildVertices(currentWayPoint, true);
            }

            // Collision mode renders every segment separately so that each one gets its own
            // trimesh.
            if ((renderType == RenderType.Scene && segment.selected) || (renderType == RenderType.Collision))
            {
                Render(segment);
            }
        }


        /// <summary>
        /// Joins the end of handle1's last segment to handle2's first waypoint with splines. Joins
        /// shorter than BAJA_DIST_WAYPOINTS are skipped. Each end adds two control points 0.5 units
        /// apart along the handle direction, pinning the curve's tangent there. Rows are sampled
        /// every BAJA_DIST_WAYPOINTS along the arc length, and the last row is handle2's own first
        /// waypoint so the strip meets it exactly.
        /// </summary>
        private void BuildHandle(Handle handle1, Handle handle2)
        {
            Vector3 v = currentWayPoint.Pos - handle2.wayPoint.Pos;
            if (v.Length() < BAJA_DIST_WAYPOINTS)
            {
                return;
            }

            BuildVertices(currentWayPoint, false);

            WayPoint wayPoint1 = currentWayPoint;
            WayPoint wayPoint2 = handle2.FirstWayPoint;

            Handle handle = handle1;

            float t1 = 0;
            float dx = 1.0f;
            int pointIndex;

            currentWayPoint = wayPoint1;
            handle = handle1;

            positions.Clear();
            parametersA.Clear();
            parametersB.Clear();

            for (pointIndex = 0; pointIndex < 2; pointIndex++)
            {
                t1 = positions.AddControlPoint(currentWayPoint.Pos - handle.DirUsingOtherWayPoint(currentWayPoint) * (dx / 2));
                parametersA.AddControlPoint(new Vector3(currentWayPoint.width, currentWayPoint.smooth, currentWayPoint.banking), t1);
                parametersB.AddControlPoint(new Vector3(currentWayPoint.height, currentWayPoint.diffuseAlpha, currentWayPoint.heightAlpha), t1);

                t1 = positions.AddControlPoint(currentWayPoint.Pos + handle.DirUsingOtherWayPoint(currentWayPoint) * (dx / 2));
                parametersA.AddControlPoint(new Vector3(currentWayPoint.width, currentWayPoint.smooth, currentWayPoint.banking), t1);
                parametersB.AddControlPoint(new Vector3(currentWayPoint.height, currentWayPoint.diffuseAlpha, currentWayPoint.heightAlpha), t1);

                currentWayPoint = wayPoint2;
                handle = handle2;
            }

            if (positions.GetLength() <= 0)
            {
                return;
            }

            positions.ComputeSpline();
            parametersA.ComputeSpline();
            parametersB.ComputeSpline();

            float lengthStart = dx / 2;
            float lengthEnd = positions.GetLength() - dx / 2 - BAJA_DIST_WAYPOINTS;

            // This loop variable is arc length along the spline and shadows the terrain-size field
            // of the same name.
            for (float length = lengthStart; length < lengthEnd; length += BAJA_DIST_WAYPOINTS)
            {
                WayPoint wayPoint = new WayPoint();
                Vector3 v1 = positions.Evaluate(length + BAJA_DIST_WAYPOINTS) - positions.Evaluate(length);
                v1.Z = 0;
                wayPoint.Dir = v1;
                wayPoint.Dir.Normalize();

                Vector3 parameterA = parametersA.Evaluate(length);
                wayPoint.width = parameterA.X;
                wayPoint.smooth = parameterA.Y;
                wayPoint.banking = parameterA.Z;
                Vector3 parameterB = parametersB.Evaluate(length);
                wayPoint.height = parameterB.X;
                wayPoint.heightAlpha = parameterB.Z;
                wayPoint.diffuseAlpha = parameterB.Y;

                Vector3 position = positions.Evaluate(length);
                wayPoint.Pos = position;
                wayPoint.gate = false;
                wayPoint.chronoLine = false;
                BuildVertices(wayPoint, true);
            }
            BuildVertices(handle2.FirstWayPoint, true);
        }

        /// <summary>
        /// Waypoint mode discards vertices and appends one waypoint per built row, and it also
        /// grows the bounding volume that CreateTerrain reset beforehand.
        /// </summary>
        public void BuildWayPoints()
        {
            wayPoints.Clear();

            SetRenderType(RenderType.WayPoints, true, true);
            Build();
        }

        /// <summary>
        /// Collision mode builds only segments, each ending with Render(segment), which creates or
        /// moves its trimesh.
        /// </summary>
        public void BuildSegmentsCollision()
        {
            SetRenderType(RenderType.Collision, true, false);
            Build();
        }

        /// <summary>
        /// Consumes the queued rows according to the render type. Waypoint mode just resets the
        /// cursors. Collision mode needs a segment and an rc: it builds the trimesh once in
        /// segment-local space through the inverse start transform, and afterwards only moves it.
        /// Other modes may recolour, upload, and draw every pass of the current technique, then
        /// reset the cursors unless they are being preserved.
        /// </summary>
        private void Render(Segment segment)
        {
            if (renderType == RenderType.WayPoints)
            {
                vertexPos = 0;
                indexPos = 0;
                return;
            }

            int numVertices = vertexPos;
            int numElements = indexPos;
            if (numVertices == 0 || numElements == 0)
            {
                return;
            }

            if (renderType == RenderType.Collision)
            {
                if (segment.triMesh == null)
                {
                    dVector3[] vertices = new dVector3[numVertices];
                    int[] indices = new int[numElements];

                    Matrix inverse = Matrix.Invert(segment.transform);
                    int i;
                    for (i = 0; i < numVertices; ++i)
                    {
                        vertices[i] = Vector3.Transform(V[i].position, inverse);
                    }
                    for (i = 0; i < numElements; ++i)
                    {
                        indices[i] = I[i];
                    }
                    segment.triMeshData = new TriMeshData(vertices, indices, 4, 20.0f);
                    segment.triMesh = new TriMesh(rc.selectionSpaceWireFrame, segment.triMeshData, rc.ThreadVariables);
                    segment.triMesh.Data = segment;
                }
                segment.triMesh.Transform = segment.transform;

                vertexPos = 0;
                indexPos = 0;
                return;
            }

            int i1;
            if (renderType == RenderType.Scene)
            {
                if (segment != null)
                {
                    if (segment.selected)
                    {
                        // Keeps alpha and sets RGB to pure red, since R is the low byte of XNA's
                        // packed value; the Render(null) branch below sets queued RGB to white
                        // instead.
                        for (i1 = 0; i1 < numVertices; ++i1)
                        {
                            V[i1].color.PackedValue &= 0xFF000000;
                            V[i1].color.PackedValue |= 0x000000FF;
                        }
                    }
                }
                else
                {
                    for (i1 = 0; i1 < numVertices; ++i1)
                    {
                        V[i1].color.PackedValue &= 0xFF000000;
                        V[i1].color.PackedValue |= 0x00FFFFFF;
                    }
                }
            }

            // The buffers are unbound before SetData because XNA does not allow setting data on a
            // buffer currently bound to the device.
            graphicsDevice.Indices = null;
            graphicsDevice.SetVertexBuffers(null);

            VB.SetData(V, 0, numVertices);

            ushort[] CurrentIndexArray = I;
            // Keeps the first six indices in place, which are the background quad when
            // BuildBackground ran first, and reverses the rest. For example [quad, a0 a1 a2, b0 b1
            // b2] becomes [quad, b2 b1 b0, a2 a1 a0], so later triangles draw first.
            // GenerateTexture uses CullNone, so the flipped winding still draws.
            if (reverseRenderOrderOfTrack)
            {
                List<ushort> indices = new List<ushort>();
                for (i1 = 6; i1 < indexPos; i1++)
                {
                    indices.Add(I[i1]);
                }
                indices.Reverse();
                for (i1 = 0; i1 < 6; i1++)
                {
                    indices.Insert(i1, I[i1]);
                }
                I = indices.ToArray();
            }
            IB.SetData(I, 0, numElements);

            graphicsDevice.BlendState = TF.AlphaBlend;
            graphicsDevice.Indices = IB;
            graphicsDevice.SetVertexBuffer(VB);
            TF.D3DPERF_BeginEvent(0xFFFFFFFF, "Render Segment");

            int numPasses = effect.CurrentTechnique.Passes.Count;
            for (int pass = 0; pass < numPasses; ++pass)
            {
                EffectPass p = effect.CurrentTechnique.Passes[pass];
                p.Apply();
                graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, numVertices, 0, numElements / 3);
            }

            TF.D3DPERF_EndEvent();

            if (!preserveBuffersAfterRender)
            {
                vertexPos = 0;
                indexPos = 0;
            }

            I = CurrentIndexArray;
        }

        public delegate void HandleFunc(Handle handle);
        public delegate void MeshFunc(global::GalteZo.SkinnedModel.Mesh mesh);
        public delegate void MovableFunc(Movable movable);

        /// <summary>
        /// Visits selected meshes first, then selected handles.
        /// </summary>
        public void ForEachSelectedMovable(MovableFunc movableFunc)
        {
            for (int i = 0; i < meshes.Count; ++i)
            {
                if (meshes[i].Selected)
                {
                    movableFunc(meshes[i]);
                }
            }
            for (int i = 0; i < handles.Count; ++i)
            {
                if (handles[i].Selected)
                {
                    movableFunc(handles[i]);
                }
            }
        }

        public void SelectEveryMovable(bool selected)
        {
            SelectEveryHandle(selected);
            SelectEveryMesh(selected);
        }

        public void ForEachSelectedHandle(HandleFunc handleFunc)
        {
            for (int i = 0; i < handles.Count; ++i)
            {
                if (handles[i].Selected)
                {
                    handleFunc(handles[i]);
                }
            }
        }

        public void SelectEveryHandle(bool selected)
        {
            for (int i = 0; i < handles.Count; ++i)
            {
                handles[i].Selected = selected;
            }
        }

        /// <summary>
        /// Returns the first selected handle in list order, or null when none is selected.
        /// </summary>
        public Handle SelectedHandle
        {
            get
            {
                for (int i = 0; i < handles.Count; ++i)
                {
                    if (handles[i].Selected)
                    {
                        return handles[i];
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Wraps any index into range, for example index -1 → 4 and 7 → 2 with five handles; the
        /// outer loop only serves as a non-empty check and returns null when there are no handles.
        /// </summary>
        public Handle GetHandle(int index)
        {
            while (handles.Count > 0)
            {
                while (index < 0)
                {
                    index += handles.Count;
                }
                while (index >= handles.Count)
                {
                    index -= handles.Count;
                }
                return handles[index];
            }
            return null;
        }

        /// <summary>
        /// Inserts at the index rather than replacing, so the handle count grows by one.
        /// </summary>
        public void SetHandle(int index, Handle handle)
        {
            handles.Insert(index, handle);
        }

        public int GetHandleIndex(Handle handle)
        {
            return handles.IndexOf(handle);
        }

        /// <summary>
        /// Any out-of-range index, including -1, appends the new copy at the end.
        /// </summary>
        public Handle AddHandle(Handle referenceHandle, int index)
        {
            Handle handle = new Handle(referenceHandle);
            if (index >= 0 && index < handles.Count)
            {
                handles.Insert(index, handle);
            }
            else
            {
                handles.Add(handle);
            }
            return handle;
        }

        public void RemoveHandle(Handle handle)
        {
            handles.Remove(handle);
        }

        /// <summary>
        /// After a removal the next handle shifts into slot i, so the while rechecks the same slot.
        /// Deletion stops once two handles remain: with four handles all selected, the first two
        /// are destroyed and the last two stay.
        /// </summary>
        public bool DeleteHandle()
        {
            bool modified = false;
            for (int i = 0; i < handles.Count; ++i)
            {
                while (i < handles.Count && handles[i].Selected && handles.Count > 2)
                {
                    handles[i].Destroy();
                    handles.Remove(handles[i]);
                    modified = true;
                }
            }
            return modified;
        }

        private void DeleteHandles()
        {
            handles.Clear();
        }

        /// <summary>
        /// Takes the node below and left of the point, with no interpolation. Inside the grid it
        /// reads the track map, outside it reads the surrounding map with wrapping. With nodeLength
        /// 100, x = 250.7 gives node 2, and x = -30 gives node -1, which is outside and wraps to
        /// 511 in the surrounding map.
        /// </summary>
        internal float GetHeight(float x, float y)
        {
            int nX = (int)Math.Floor(x / nodeLength);
            int nY = (int)Math.Floor(y / nodeLength);

            int track = IsOnTrack(nX, nY) ^ 1;
            return GetHeight(track, nX, nY);
        }

        /// <summary>
        /// The caller chooses the map explicitly; CreateTerrain passes 2 for the editor-only map.
        /// </summary>
        public float GetHeight(int track, float x, float y)
        {
            int nX = (int)Math.Floor(x / nodeLength);
            int nY = (int)Math.Floor(y / nodeLength);
            return GetHeight(track, nX, nY);
        }

        /// <summary>
        /// Coordinates wrap through the mask, so out-of-range nodes write to the opposite edge
        /// rather than failing.
        /// </summary>
        internal void SetHeight(int track, int x, int y, float h)
        {
            x &= numNodesPerSideMask;
            y &= numNodesPerSideMask;

            int n = x + (y << numNodesPerSideShift);

            heights[track][n] = h;
        }

        internal float GetHeight(int track, int x, int y)
        {
            x &= numNodesPerSideMask;
            y &= numNodesPerSideMask;

            int n = x + (y << numNodesPerSideShift);

            return heights[track][n];
        }

        internal void SetHeight(int x, int y, float h)
        {
            int track = IsOnTrack(x, y) ^ 1;

            x &= numNodesPerSideMask;
            y &= numNodesPerSideMask;

            int n = x + (y << numNodesPerSideShift);

            heights[track][n] = h;
        }

        internal float GetHeight(int x, int y)
        {
            int track = IsOnTrack(x, y) ^ 1;

            x &= numNodesPerSideMask;
            y &= numNodesPerSideMask;

            int n =  x + (y << numNodesPerSideShift);

            return heights[track][n];
        }

        internal Vector3 GetNormal(float x, float y)
        {
            int nX = (int)Math.Floor(x / nodeLength);
            int nY = (int)Math.Floor(y / nodeLength);

            int track = IsOnTrack(nX, nY) ^ 1;
            return GetNormal(track, nX, nY);
        }

        /// <summary>
        /// Central differences over two nodes in each direction, with spacing 2 × nodeLength, all
        /// within the same map; neighbours past an edge wrap through the mask.
        /// </summary>
        internal Vector3 GetNormal(int track, int x, int y)
        {
            Vector3 v1 = new Vector3(2.0f * nodeLength, 0, 0);
            Vector3 v2 = new Vector3(0, 2.0f * nodeLength, 0);
            v1.Z = GetHeight(track, x + 1, y) - GetHeight(track, x - 1, y);
            v2.Z = GetHeight(track, x, y + 1) - GetHeight(track, x, y - 1);
            Vector3 normal = Vector3.Cross(v2, v1);
            normal.Normalize();
            return normal;
        }

        /// <summary>
        /// Returns 1 for any node inside the square grid and 0 outside. Callers XOR it with 1 to
        /// select heights[0] inside and heights[1] outside.
        /// </summary>
        internal int IsOnTrack(int nX, int nY)
        {
            if (nX < 0 || nX >= numNodesPerSide || nY < 0 || nY >= numNodesPerSide)
            {
                return 0;
            }
            return 1;
        }

        internal int IsOnTrack(float x, float y)
        {
            int nX = (int)Math.Floor(x / nodeLength);
            int nY = (int)Math.Floor(y / nodeLength);
            return IsOnTrack(nX, nY);
        }

        /// <summary>
        /// Builds the one patch that every terrain block draws: 65 × 65 vertices and 64 × 64 × 6 =
        /// 24576 indices, or, with a skirt, 67 × 67 vertices and 66 × 66 × 6 = 26136 indices. The
        /// skirt ring is clamped to -0.1 and 64.1 in X and Y and lowered to Z = -0.1. At most 4489
        /// vertices, so 16-bit indices suffice.
        /// </summary>
        private void CreateBuffers(bool bufferWithSkirt)
        {
            int NUM_VERTICES = bufferWithSkirt ? +67 * +67 : +65 * +65;
            int NUM_INDICES = bufferWithSkirt ? +66 * +66 * 6 : +64 * 64 * 6;
            terrainV = new VertexPosition[NUM_VERTICES];
            terrainI = new ushort[NUM_INDICES];
            if (terrainIB != null) terrainIB.Dispose();
            if (terrainVB != null) terrainVB.Dispose();
            terrainIB = new IndexBuffer(graphicsDevice, IndexElementSize.SixteenBits, NUM_INDICES, BufferUsage.None);
            terrainVB = new VertexBuffer(graphicsDevice, new VertexDeclaration(VertexPosition.VertexElements), NUM_VERTICES, BufferUsage.None);

            int n = 0;
            int k = 0;
            int first = bufferWithSkirt ? -1 : 0;
            int last = bufferWithSkirt ? +65 : +64;
            int pitch = bufferWithSkirt ? +67 : +65;
            for (int y = first; y <= last; ++y)
            {
                for (int x = first; x <= last; ++x)
                {
                    terrainV[n].Position.X = OdeMath.Clamp(-0.1f, (float)x, +64.1f);
                    terrainV[n].Position.Y = OdeMath.Clamp(-0.1f, (float)y, +64.1f);
                    if ((x == -1) || (x == +65) || (y == -1) || (y == +65))
                    {
                        terrainV[n].Position.Z = -0.1f;
                    }
                    else
                    {
                        terrainV[n].Position.Z = +0.0f;
                    }

                    // Each vertex past the first row and column closes the cell above-left of it
                    // with two triangles: (up, here, left) and (left, up-left, up).
                    if (x > first && y > first)
                    {
                        terrainI[k++] = (ushort)(n - pitch);
                        terrainI[k++] = (ushort)(n);
                        terrainI[k++] = (ushort)(n - 1);
                        terrainI[k++] = (ushort)(n - 1);
                        terrainI[k++] = (ushort)(n - pitch - 1);
                        terrainI[k++] = (ushort)(n - pitch);
                    }

                    n++;
                }
            }

            terrainVB.SetData(terrainV, 0, NUM_VERTICES);
            terrainIB.SetData(terrainI, 0, NUM_INDICES);

            this.bufferWithSkirt = bufferWithSkirt;
        }

        private int GetLevel(Vector3 center, float radius)
        {
            // Distances inside the sphere radius give level 0. Larger ones are reduced by the
            // radius, rescaled, and turned into floor(log2(d × 0.001)), clamped to 0-5. For
            // example r = 1000 and d = 5000 give 4000 × 100000 / 99000 ≈ 4040, log2(4.04) ≈ 2.01,
            // so level 2.
            float fCameraRadius = (center - tf.Camera.Transform.Translation).Length();

            // convert to real space
            if (fCameraRadius > radius)
                fCameraRadius = ((fCameraRadius - radius) * 100000.0f) / (100000.0f - radius);
            else
                return 0;

            float fLOD = (float)Math.Floor(Math.Log(fCameraRadius * 0.001f) / Math.Log(2));
            int nLOD = (int)fLOD;

            if (nLOD < 0)
                nLOD = 0;

            if (nLOD >= numLevels)
                nLOD = numLevels - 1;

            return nLOD;
        }

        /// <summary>
        /// Quadtree over node coordinates. A block is culled when its bounding sphere (radius len ×
        /// nodeLength / √2, centred at the block's middle node height) is outside the frustum.
        /// Otherwise it is split into four when finer detail is wanted, or drawn as the shared
        /// patch scaled by 1 &lt;&lt; currentLevel. The return value counts drawn blocks.
        /// </summary>
        private int drawTerrainBlock(bool bRenderDepth, int minX, int minY, int len, int currentLevel)
        {
            int numTrianglesDrawn = 0;
            int half = len / 2;
            Vector3 center;
            center.X = (minX + half) * nodeLength;
            center.Y = (minY + half) * nodeLength;
            center.Z = GetHeight(minX + half, minY + half);

            float radius = (float)Math.Sqrt(len * len * nodeLength * nodeLength / 2);
            float hRadius = radius / 2;

            if (viewFrustum.TestSphere(center, radius) == ViewFrustum.TestResult.SPHERE_OUTSIDE)
            {
                return numTrianglesDrawn;
            }

            // The depth pass keeps the wanted level at 0, so it always subdivides down to level-0
            // blocks. The colour pass takes the finest level among four probes half a radius from
            // the centre.
            int level = 0;
            if (!bRenderDepth)
            {
                level = GetLevel(center + new Vector3(-1, 0, 0) * hRadius, radius);
                level = Math.Min(level, GetLevel(center + new Vector3(+1, 0, 0) * hRadius, radius));
                level = Math.Min(level, GetLevel(center + new Vector3(0, -1, 0) * hRadius, radius));
                level = Math.Min(level, GetLevel(center + new Vector3(0, +1, 0) * hRadius, radius));
            }

            if (currentLevel > level && currentLevel > 0)
            {
                // make 4 squares and recurse
                numTrianglesDrawn += drawTerrainBlock(bRenderDepth, minX, minY, half, currentLevel - 1);
                numTrianglesDrawn += drawTerrainBlock(bRenderDepth, minX + half, minY, half, currentLevel - 1);
                numTrianglesDrawn += drawTerrainBlock(bRenderDepth, minX, minY + half, half, currentLevel - 1);
                numTrianglesDrawn += drawTerrainBlock(bRenderDepth, minX + half, minY + half, half, currentLevel - 1);
            }
            else
            {
                // The counts must match the layout CreateBuffers last built, which bufferWithSkirt
                // records.
                int NUM_VERTICES = bufferWithSkirt ? +67 * +67 : +65 * +65;
                int NUM_INDICES = bufferWithSkirt ? +66 * +66 * 6 : +64 * 64 * 6;
                graphicsDevice.Indices = terrainIB;

                Vector2 vStart;
                vStart.X = ((float)minX);
                vStart.Y = ((float)minY);
                graphicsDevice.SetVertexBuffer(terrainVB);
                terrainEffect.Parameters["Start"].SetValue(vStart);
                terrainEffect.Parameters["Scale"].SetValue((float)(1 << currentLevel));

                int numPasses = terrainEffect.CurrentTechnique.Passes.Count;
                for (int pass = 0; pass < numPasses; ++pass)
                {
                    EffectPass p = terrainEffect.CurrentTechnique.Passes[pass];
                    p.Apply();
                    graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, NUM_VERTICES, 0, NUM_INDICES / 3);
                }

                numTrianglesDrawn++;
            }

            return numTrianglesDrawn;
        }

        /// <summary>
        /// Both effects and the frustum must be updated together, because drawTerrainBlock culls
        /// with the same matrix the shaders project with.
        /// </summary>
        internal void SetupViewProjection(Matrix view, Matrix projection)
        {
            effect.Parameters["ViewProjection"].SetValue(Matrix.Multiply(view, projection));
            terrainEffect.Parameters["ViewProjection"].SetValue(Matrix.Multiply(view, projection));
            viewFrustum.Update(Matrix.Invert(Matrix.Multiply(view, projection)));
        }

        internal void SetupShadowMap0()
        {
            tf.SetupShadowMap0(terrainEffect, ShadowMapEnum.UNKNOWN, true);
        }

        /// <summary>
        /// Snaps the frustum's minimum corner down to a multiple of 32 nodes and finds the smallest
        /// root block (64 &lt;&lt; level nodes) that covers the larger extent. For example a
        /// frustum spanning X 0-30000 with nodeLength 100 gives minX 0, maxX 301, and blocks 64,
        /// 128, 256, 512, so level 3. Returns the number of blocks drawn.
        /// </summary>
        internal int DrawTerrain(bool bRenderDepth)
        {
            TF.D3DPERF_BeginEvent(0xFF0000FF, "DrawTerrain");
            Profiler.Start((int)Profiler.ID.ID_DRAW_TERRAIN, "DrawTerrain");

            if (!bRenderDepth)
            {
                tf.SetupShadowMap1(terrainEffect, ShadowMapEnum.UNKNOWN, true);
                tf.SetupLighting(terrainEffect);
                if (TF.DebugMode)
                {
                    terrainEffect.CurrentTechnique = terrainEffect.Techniques["Terrain_Debug"];
                }
                else
                {
                    terrainEffect.CurrentTechnique = terrainEffect.Techniques["Terrain"];
                }
            }
            else
            {
                terrainEffect.CurrentTechnique = terrainEffect.Techniques["Depth"];
            }
            terrainEffect.Parameters["tileTexture"].SetValue(tileTexture);
            terrainEffect.Parameters["heightTexture0"].SetValue(heightTextures[0]);
            terrainEffect.Parameters["mainTexture0"].SetValue(mainTextures[0]);
            terrainEffect.Parameters["shadowTexture0"].SetValue(shadowTextures[0]);
            terrainEffect.Parameters["heightTexture1"].SetValue(heightTextures[1]);
            terrainEffect.Parameters["mainTexture1"].SetValue(mainTextures[1]);
            terrainEffect.Parameters["shadowTexture1"].SetValue(shadowTextures[1]);
            terrainEffect.Parameters["NodeLength"].SetValue(new Vector2(length / numNodesPerSide, length / numNodesPerSide));
            terrainEffect.Parameters["TerrainLength"].SetValue(new Vector2(length, length));
            terrainEffect.Parameters["NodeLengthUV1"].SetValue(new Vector2(1.0f / numNodesPerSide, -1.0f / numNodesPerSide));

            // The minimum is snapped to 32 nodes, while the maximum is computed per single node
            // plus one.
            int minX = ((int)Math.Floor(viewFrustum.Min.X / (32 * nodeLength))) * 32;
            int maxX = ((int)Math.Floor(viewFrustum.Max.X / (1 * nodeLength))) + 1;
            int minY = ((int)Math.Floor(viewFrustum.Min.Y / (32 * nodeLength))) * 32;
            int maxY = ((int)Math.Floor(viewFrustum.Max.Y / (1 * nodeLength))) + 1;
            int v = Math.Max(maxY - minY, maxX - minX);

            int blockLength = numNodesPerUnitSide;
            int level = 0;
            while (blockLength < v)
            {
                level++;
                blockLength = numNodesPerUnitSide * (1 << level);
            }

            int numTrianglesDrawn = drawTerrainBlock(bRenderDepth, minX, minY, blockLength, level);

            TF.D3DPERF_EndEvent();
            Profiler.Stop((int)Profiler.ID.ID_DRAW_TERRAIN, "DrawTerrain");

            return numTrianglesDrawn;
        }

        /// <summary>
        /// Renders one full-target strip into the shadow target for the given map after clearing it
        /// to blue, binding only that map's heightfield. The enum's integer value is both the Start
        /// X offset and the index into shadowTextures.
        /// </summary>
        internal void BakeShadowMap(ShadowMapEnum track)
        {
            TF.D3DPERF_BeginEvent(0xFFFF0000, "BakeShadowMap");
            Viewport viewportBak = tf.GraphicsDevice.Viewport;

            tf.SetupLighting(terrainEffect);
            terrainEffect.CurrentTechnique = terrainEffect.Techniques["BakeShadowMap"];
            tf.SetupShadowMap0(terrainEffect, track, true);
            tf.SetupShadowMap1(terrainEffect, track, true);
            terrainEffect.Parameters["Start"].SetValue(new Vector2((int)track, 0));
            terrainEffect.Parameters["Scale"].SetValue(1);
            terrainEffect.Parameters["NodeLength"].SetValue(new Vector2(length / numNodesPerSide, length / numNodesPerSide));
            terrainEffect.Parameters["TerrainLength"].SetValue(new Vector2(length, length));
            terrainEffect.Parameters["NodeLengthUV1"].SetValue(new Vector2(1.0f / numNodesPerSide, -1.0f / numNodesPerSide));

            RenderTarget2D shadowMask;
            shadowMask = tf.GetBakeShadowRenderTargets(track);
            graphicsDevice.SetRenderTarget(shadowMask);
            graphicsDevice.Clear(ClearOptions.Target, Color.Blue, 0, 0);
            graphicsDevice.RasterizerState = TF.GetRasterizerState(CullMode.None);

            graphicsDevice.SetVertexBuffer(fullScreenVB);
            switch (track)
            {
                case ShadowMapEnum.MainTrack:
                    terrainEffect.Parameters["heightTexture0"].SetValue(heightTextures[0]);
                    break;
                case ShadowMapEnum.Perimeter:
                    terrainEffect.Parameters["heightTexture1"].SetValue(heightTextures[1]);
                    break;
            }

            int numPasses = terrainEffect.CurrentTechnique.Passes.Count;
            for (int pass = 0; pass < numPasses; ++pass)
            {
                EffectPass p = terrainEffect.CurrentTechnique.Passes[pass];
                p.Apply();
                graphicsDevice.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
            }
            graphicsDevice.SetRenderTarget(null);
            tf.GraphicsDevice.Viewport = viewportBak;

            shadowTextures[(int)track] = TF.CreateManagedTexture(graphicsDevice, shadowMask, false);

            graphicsDevice.RasterizerState = TF.GetRasterizerState();
            TF.D3DPERF_EndEvent();
        }

        /// <summary>
        /// Draws every reference mesh from the same top-down camera GenerateTexture uses into a
        /// transparent node-sized target. DrawMap overlays the result with the BakedGates
        /// technique.
        /// </summary>
        internal void BakeGates()
        {
            TF.D3DPERF_BeginEvent(0xFFFF0000, "BakeGates");
            Viewport viewportBak = tf.GraphicsDevice.Viewport;

            RenderTarget2D bakedGatesMask = new RenderTarget2D(graphicsDevice, numNodesPerSide, numNodesPerSide, false, SurfaceFormat.Color, DepthFormat.None);
            graphicsDevice.SetRenderTarget(bakedGatesMask);
            graphicsDevice.Clear(ClearOptions.Target, Color.Transparent, 0, 0);

            float distance = length;
            Vector3 lookAt = new Vector3(distance * 0.5f, distance * 0.5f, 0);
            float frontToBack = distance * 2;
            Matrix projection = Matrix.CreateOrthographicOffCenter(-distance / 2, distance / 2,
                                                                   -distance / 2, distance / 2,
                                                                   frontToBack / BAJA_DIST_FRONT_TO_BACK, frontToBack);
            Matrix view = Matrix.CreateLookAt(new Vector3(lookAt.X, lookAt.Y, lookAt.Z + distance),
                                              new Vector3(lookAt.X, lookAt.Y, lookAt.Z), Vector3.UnitY);

            effect.Parameters["ViewProjection"].SetValue(Matrix.Multiply(view, projection));
            foreach (Mesh mesh in tf.Meshes)
            {
                if (mesh.IsReference)
                {
                    mesh.SetupViewProjection(view, projection);
                    mesh.Draw(Mesh.DebugRender.None, Mesh.MeshTechnique.NoLighting);
                }
            }

            graphicsDevice.SetRenderTarget(null);
            tf.GraphicsDevice.Viewport = viewportBak;

            bakedGatesTexture = TF.CreateManagedTexture(graphicsDevice, bakedGatesMask, false);

            graphicsDevice.RasterizerState = TF.GetRasterizerState();
            TF.D3DPERF_EndEvent();
        }

        /// <summary>
        /// Order matters: SetLights fixes the sun direction before any shadow render, the
        /// surrounding shadow comes from terrain, the track shadow from static-shadow meshes, and
        /// the gates bake last. Progress is reported from 90 to 100.
        /// </summary>
        public void RenderStaticMeshesShadows()
        {
            tf.Progress(90, "BakeShadowMap(1)");
            TF.D3DPERF_BeginEvent(0xFFFFFFFF, "RenderStaticMeshesShadows 1");
            SetLights();
            tf.ShadowRenderTerrain(ShadowMapEnum.Perimeter);
            BakeShadowMap(ShadowMapEnum.Perimeter);
            TF.D3DPERF_EndEvent();

            TF.D3DPERF_BeginEvent(0xFFFFFFFF, "RenderStaticMeshesShadows 0");
            tf.Progress(95, "BakeShadowMap(0)");
            tf.MarkMeshesToShadowRender(Mesh.Flags.RenderStaticShadow);
            tf.ShadowRenderMeshes(Mesh.Flags.RenderStaticShadow, ShadowMapEnum.MainTrack);
            BakeShadowMap(ShadowMapEnum.MainTrack);
            tf.SetupShadowMaps();
            BakeGates();
            TF.D3DPERF_EndEvent();

            tf.Progress(100, "Done!");
        }

        /// <summary>
        /// Builds the same row layout BuildSegment reads: flattened forward in row 2, world up in
        /// row 3, right = forward × up in row 1, and the interpolated position in row 4.
        /// </summary>
        internal Matrix GetWayPointTransform(int nWayPoint, float dist)
        {
            Vector3 pos = GetWayPointPosition(nWayPoint, dist);
            Vector3 dir = GetWayPointDirection(nWayPoint, dist);
            dir.Z = 0;
            dir.Normalize();

            Vector3 up = new Vector3(0, 0, 1);
            Vector3 right;
            Vector3.Cross(ref dir, ref up, out right);
            return new Matrix(right.X, right.Y, right.Z, 0,
                              dir.X, dir.Y, dir.Z, 0,
                              up.X, up.Y, up.Z, 0,
                              pos.X, pos.Y, pos.Z, 1);
        }

        /// <summary>
        /// Walks the distance forward in whole waypoint steps and then blends linearly. For example
        /// waypoint 5 with dist 250 becomes waypoint 7 with dist 50, halfway to waypoint 8. A dist
        /// of exactly 100 stays on the same pair because the test is strict.
        /// </summary>
        internal float GetWayPointWidth(int nWayPoint, float dist)
        {
            while (dist > BAJA_DIST_WAYPOINTS)
            {
                dist -= BAJA_DIST_WAYPOINTS;
                nWayPoint++;
            }
            WayPoint wayPoint1 = GetWayPoint(nWayPoint);
            WayPoint wayPoint2 = GetWayPoint(nWayPoint + 1);
            return wayPoint1.width + (wayPoint2.width - wayPoint1.width) * dist / BAJA_DIST_WAYPOINTS;
        }

        internal Vector3 GetWayPointPosition(int nWayPoint, float dist)
        {
            while (dist > BAJA_DIST_WAYPOINTS)
            {
                dist -= BAJA_DIST_WAYPOINTS;
                nWayPoint++;
            }
            WayPoint wayPoint1 = GetWayPoint(nWayPoint);
            WayPoint wayPoint2 = GetWayPoint(nWayPoint + 1);
            return wayPoint1.Pos + (wayPoint2.Pos - wayPoint1.Pos) * dist / BAJA_DIST_WAYPOINTS;
        }

        internal bool GetWayPointGate(int nWayPoint, float dist)
        {
            while (dist > BAJA_DIST_WAYPOINTS)
            {
                dist -= BAJA_DIST_WAYPOINTS;
                nWayPoint++;
            }
            // Uses the waypoint at or before the distance, with no blending.
            return GetWayPoint(nWayPoint).gate;
        }

        /// <summary>
        /// The linear blend is not renormalised, so between differing directions its length drops
        /// below 1; GetWayPointTransform normalises it.
        /// </summary>
        internal Vector3 GetWayPointDirection(int nWayPoint, float dist)
        {
            while (dist > BAJA_DIST_WAYPOINTS)
            {
                dist -= BAJA_DIST_WAYPOINTS;
                nWayPoint++;
            }
            WayPoint wayPoint1 = GetWayPoint(nWayPoint);
            WayPoint wayPoint2 = GetWayPoint(nWayPoint + 1);
            return wayPoint1.Dir + (wayPoint2.Dir - wayPoint1.Dir) * dist / BAJA_DIST_WAYPOINTS;
        }

        /// <summary>
        /// Fits splines through every handle, two control points 500 units either side along its
        /// direction, and skips handles within BAJA_DIST_WAYPOINTS of the last accepted one. The
        /// loop runs one extra step to append the chrono handle again, closing the curve. It
        /// samples every BAJA_DIST_WAYPOINTS from 500 to length - 500 and flags the sample falling
        /// in the chrono handle's first 100-unit window.
        /// </summary>
        private void BuildWayPointsFromHandles()
        {
            int pointIndex;
            SplineCurve positions = new SplineCurve();
            SplineCurve parametersA = new SplineCurve();
            SplineCurve parametersB = new SplineCurve();
            float lengthChronoLine = -1.0f;

            int chronoLineHandle = -1;
            for (int i = 0; i < handles.Count; i++)
            {
                if (handles[i].wayPoint.chronoLine)
                {
                    chronoLineHandle = i;
                    break;
                }
            }

            Vector3 lastPos = Vector3.Zero;
            // The extra iteration reuses the chrono-line handle; without one, the loop ends and
            // the curve stays open.
            for (pointIndex = 0; pointIndex <= handles.Count; pointIndex++)
            {
                int pointIndex2 = pointIndex;
                if (pointIndex2 == handles.Count)
                {
                    pointIndex2 = chronoLineHandle;
                }

                if (pointIndex2 == -1)
                {
                    break;
                }

                Vector3 pos = handles[pointIndex2].wayPoint.Pos;
                Vector3 dist = pos - lastPos;
                if (dist.Length() < BAJA_DIST_WAYPOINTS)
                {
                    continue;
                }

                lastPos = pos;
                float length1 = positions.AddControlPoint(pos - (handles[pointIndex2].Dir * 500));
                parametersA.AddControlPoint(new Vector3(handles[pointIndex2].wayPoint.width, handles[pointIndex2].wayPoint.smooth,
                    handles[pointIndex2].wayPoint.banking), length1);
                parametersB.AddControlPoint(new Vector3(handles[pointIndex2].wayPoint.height, handles[pointIndex2].wayPoint.diffuseAlpha,
                    handles[pointIndex2].wayPoint.heightAlpha), length1);

                float length2 = positions.AddControlPoint(pos + (handles[pointIndex2].Dir * 500));
                parametersA.AddControlPoint(new Vector3(handles[pointIndex2].wayPoint.width, handles[pointIndex2].wayPoint.smooth,
                    handles[pointIndex2].wayPoint.banking), length2);
                parametersB.AddControlPoint(new Vector3(handles[pointIndex2].wayPoint.height, handles[pointIndex2].wayPoint.diffuseAlpha,
                    handles[pointIndex2].wayPoint.heightAlpha), length2);
                if ((pointIndex != handles.Count) && (pointIndex2 == chronoLineHandle))
                {
                    lengthChronoLine = (length1 + length2) / 2;
                }
            }

            float totalLength = positions.GetLength();
            if (totalLength > 0)
            {
                positions.ComputeSpline();
                parametersA.ComputeSpline();
                parametersB.ComputeSpline();

                wayPoints.Clear();
                for (float start = 500, end = totalLength - 500; start < end; start += BAJA_DIST_WAYPOINTS)
                {
                    WayPoint wayPoint = new WayPoint();
                    Vector3 v = positions.Evaluate(start + BAJA_DIST_WAYPOINTS) - positions.Evaluate(start);
                    v.Z = 0;
                    wayPoint.Dir = v;
                    wayPoint.Dir.Normalize();

                    Vector3 position = positions.Evaluate(start);
                    wayPoint.Pos = position;

                    Vector3 parameterA = parametersA.Evaluate(start);
                    wayPoint.width = parameterA.X;
                    wayPoint.smooth = parameterA.Y;
                    wayPoint.banking = parameterA.Z;

                    Vector3 parameterB = parametersB.Evaluate(start);
                    wayPoint.height = parameterB.X;
                    wayPoint.heightAlpha = parameterB.Z;
                    wayPoint.diffuseAlpha = parameterB.Y;

                    wayPoint.gate = false;
                    wayPoint.chronoLine = false;
                    if (start >= lengthChronoLine && start < lengthChronoLine + BAJA_DIST_WAYPOINTS)
                    {
                        wayPoint.chronoLine = true;
                    }
                    wayPoints.Add(wayPoint);
                }
            }
        }

        /// <summary>
        /// Only for HyperCross tracks in the editor. Handle shapes are drawn first, then selected
        /// overlays additively; the blend state is restored afterwards.
        /// </summary>
        internal void DrawHandles()
        {
            if (tf.RunningInTrackEditor && trackType == TrackType.HyperCross)
            {
                for (int i = 0; i < handles.Count; ++i)
                {
                    handles[i].shape.SetupLighting();
                    handles[i].shape.Draw();
                }

                tf.GraphicsDevice.BlendState = BlendState.Additive;
                for (int i = 0; i < handles.Count; ++i)
                {
                    if (handles[i].Selected)
                    {
                        handles[i].selectionShape.SetupLighting();
                        handles[i].selectionShape.Draw();
                    }
                }
                tf.GraphicsDevice.BlendState = TF.AlphaBlend;
            }
        }

        private Texture2D CreateEmptyTexture(int width, int height)
        {
            return new Texture2D(graphicsDevice, width, height, true, SurfaceFormat.Color);
        }

        /// <summary>
        /// Rounds up to the exponent of the next power of two: 512 gives 9 and 600 gives 10.
        /// CreateTerrain uses it for the row shift in height indexing.
        /// </summary>
        public static int GetPowerOfTwo(int f)
        {
            int exponent = 0;
            int original = f;

            while (f != 1)
            {
                exponent++;
                f >>= 1;
            }
            if (original == (1 << exponent))
            {
                return exponent;
            }
            else
            {
                return exponent + 1;
            }
        }

        private float Brightness(Color c)
        {
            return (float)(c.R + c.G + c.B) / (3 * 255);
        }

        /// <summary>
        /// Puts the quantised brightness q in R and G and 3b - 2q in blue, so the average of the
        /// three channels, (2q + 3b - 2q) / 3, equals b before blue is itself quantised.
        /// </summary>
        private Color Grey(float brightness, int alpha)
        {
            Color c0 = new Color(new Vector3(brightness, brightness, 0));
            float y = 3 * (brightness - Brightness(c0));
            return new Color(new Vector4(brightness, brightness, y, alpha / 255.0f));
        }

        private void FillTexture(Texture2D texture, Color color)
        {
            int width = texture.Width;
            int height = texture.Height;
            Color[] colors = new Color[width * height];
            for (int i = 0; i < width * height; ++i)
            {
                colors[i] = color;
            }
            texture.SetData(colors);
        }

        // utils
        private void SAFE_RELEASE(ref Texture2D texture)
        {
            // Takes the reference by ref so the caller's field itself is nulled after disposing.
            if (texture != null)
            {
                texture.Dispose();
                texture = null;
            }
        }

        /// <summary>
        /// Releases the five textures ReadTextures loads, so a later Reset does not keep them.
        /// </summary>
        private void ReleaseAll()
        {
            SAFE_RELEASE(ref tileTexture);
            SAFE_RELEASE(ref mainTextures[0]);
            SAFE_RELEASE(ref heightTextures[0]);
            SAFE_RELEASE(ref mainTextures[1]);
            SAFE_RELEASE(ref heightTextures[1]);
        }

        /// <summary>
        /// Writes the field directly, so owning handles keep their own selection.
        /// </summary>
        public void SelectEverySegment(bool selected)
        {
            for (int i = 0; i < handles.Count; ++i)
            {
                for (int j = 0; j < handles[i].segments.Count; ++j)
                {
                    handles[i].segments[j].selected = selected;
                }
            }
        }

        // Stream I/O methods
        internal void ReadFromStream(Stream input)
        {
            // Reads a track file written in any format version from 30 on. Files below 31 carry a
            // track type and, for Motocross, a flat segment list that is split into handles at
            // chrono-line segments and later converted to HyperCross; newer files store a handle
            // list with segments. Terrain settings, textures, mesh placements and version-gated
            // lighting, particle, sky, tiling, logo and lap settings follow. Every byte of a
            // section is consumed even when rc is null, keeping later reads aligned.
            tf.Progress(40, "DirtBike ReadFromStream");

            Reset();
            // Counts textures loaded so far, which shifts the progress values in the mesh loop.
            numFilesLoaded = 0;

            BinaryReader sr = new BinaryReader(input);
            if (sr == null)
                throw new Exception("File not found.\n");

            byte[] fileType = sr.ReadBytes(4);
            if (fileType[0] != FILETYPE[0] || fileType[1] != FILETYPE[1] || fileType[2] != FILETYPE[2] || fileType[3] != FILETYPE[3])
                throw new Exception("Invalid header.\n");

            // WriteToStream always writes 40, so newer files take every version-gated branch
            // below.
            int version = sr.ReadInt32();
            if (version < 30)
                throw new Exception("File too old.\n");

            if (version < 31)
            {
                // Read track type.
                trackType = (TrackType)sr.ReadInt32();

                // Files from 31 on skip this block and keep the HyperCross type set by Reset,
                // which is what lets the handle list below be read.
                if (trackType == TrackType.Motocross)
                {
                    int numSegments = sr.ReadInt32();

                    handles.Clear();
                    Handle handle = new Handle(tf, rc, this);
                    handles.Add(handle);
                    for (int i = 0; i < numSegments; ++i)
                    {
                        Segment segment = new Segment(handle);
                        segment.type = (ProfileType)sr.ReadInt32();
                        segment.length = sr.ReadInt32();
                        segment.height = sr.ReadInt32();
                        segment.width = sr.ReadInt32();
                        segment.endHeight = sr.ReadInt32();
                        segment.smooth = sr.ReadInt32();
                        segment.rotation = sr.ReadInt32();
                        segment.banking = sr.ReadInt32();
                        // A chrono-line segment becomes a Straight segment at the start of a new
                        // handle flagged as the chrono line, so later segments are added to that
                        // handle.
                        if (segment.type == ProfileType.ChronoLine)
                        {
                            segment.type = ProfileType.Straight;
                            handle = new Handle(tf, rc, this);
                            handle.wayPoint.chronoLine = true;
                            handles.Add(handle);
                        }
                        if (segment.type != ProfileType.Close)
                        {
                            handle.wayPoint.width = segment.width;
                            handle.segments.Add(segment);
                        }
                    }

                    colorT1A = TF.ReadColor(sr);
                    colorT2A = TF.ReadColor(sr);
                    colorOT = TF.ReadColor(sr);
                    trackRelativeHeight = sr.ReadSingle();
                }
            }
            else
            {
                colorT1A = TF.ReadColor(sr);
                colorT2A = TF.ReadColor(sr);
                colorOT = TF.ReadColor(sr);
            }

            if (trackType == TrackType.HyperCross)
            {
                // Field order per handle must match WriteToStream exactly.
                int numHandles = sr.ReadInt32();

                handles.Clear();
                for (int i = 0; i < numHandles; ++i)
                {
                    Handle handle = new Handle(tf, rc, this);

                    handle.Transform = TF.ReadMatrix(sr);
                    handle.wayPoint.width = sr.ReadSingle();
                    handle.wayPoint.smooth = sr.ReadSingle();
                    handle.wayPoint.banking = sr.ReadSingle();
                    handle.wayPoint.gate = sr.ReadBoolean();
                    handle.wayPoint.chronoLine = sr.ReadBoolean();
                    handle.wayPoint.height = sr.ReadSingle();
                    handle.wayPoint.diffuseAlpha = sr.ReadSingle();
                    handle.wayPoint.heightAlpha = sr.ReadSingle();
                    handle.pitch = sr.ReadSingle();

                    if (version >= 31)
                    {
                        int numSegments = sr.ReadInt32();
                        for (int j = 0; j < numSegments; ++j)
                        {
                            Segment segment = new Segment(handle);
                            segment.type = (ProfileType)sr.ReadInt32();
                            segment.length = sr.ReadInt32();
                            segment.height = sr.ReadInt32();
                            segment.width = sr.ReadInt32();
                            segment.endHeight = sr.ReadInt32();
                            segment.smooth = sr.ReadInt32();
                            segment.rotation = sr.ReadInt32();
                            segment.banking = sr.ReadInt32();
                            handle.segments.Add(segment);
                        }
                    }

                    handles.Add(handle);
                }
            }

            heightMapUnitHeight = sr.ReadSingle();
            numNodesPerSideBeforeCreation = sr.ReadInt32();
            length = sr.ReadSingle();
#pragma warning disable 219
            // Read only to keep the stream aligned; WriteToStream stores the track's Height here.
            float height = sr.ReadSingle();
#pragma warning restore 219

            // For example 51200 / 512 = 100 world units per node.
            nodeLength = length / numNodesPerSideBeforeCreation;

            ReadTextures(sr);

            // Versions below 35 stored three extra strings here; they are read and discarded.
            if (version < 35)
            {
                TF.ReadStringNoExt(sr);
                TF.ReadStringNoExt(sr);
                TF.ReadStringNoExt(sr);
            }

            int numMeshes = sr.ReadInt32();
            for (int i = 0; i < numMeshes; i++)
            {
                // Six bare model paths are mapped to their models/other location before loading.
                string strName = TF.ReadStringNoExt(sr);
                // Fixing file names.
                if (strName == "models/pilon")
                {
                    strName = "models/other/pilon";
                }
                else if (strName == "models/barrier")
                {
                    strName = "models/other/barrier";
                }
                else if (strName == "models/plant")
                {
                    strName = "models/other/plant";
                }
                else if (strName == "models/sapin")
                {
                    strName = "models/other/sapin";
                }
                else if (strName == "models/tree2")
                {
                    strName = "models/other/tree2";
                }
                else if (strName == "models/watertower")
                {
                    strName = "models/other/watertower";
                }

                // Loading a new model.
                bool[] collisionEnabled = null;

                // Progress runs from 41 plus the texture count toward 60; for example with 3
                // textures loaded, mesh 5 of 10 reports 41 + 3 + 16 × 0.5 = 52.
                tf.Progress(41 + numFilesLoaded + (19.0f - numFilesLoaded) * i / numMeshes, string.Format("Loading {0}", strName));

                int numShapes = sr.ReadInt32();
                collisionEnabled = new bool[numShapes];
                for (int j = 0; j < numShapes; ++j)
                {
                    collisionEnabled[j] = sr.ReadBoolean();
                }
                Mesh.Flags flags = (Mesh.Flags)sr.ReadInt32();
                int numInstances = sr.ReadInt32();

                // Without a scene nothing is created, but the instance matrices and heights are
                // still consumed below.
                if (rc != null)
                {
                    // Older files lack some flag bits, so defaults are patched in: receive and
                    // render static shadows are turned on, and AxisAligned is cleared.
                    if (version < 36)
                    {
                        flags |= Mesh.Flags.ReceiveStaticShadow;
                    }
                    if (version < 37)
                    {
                        flags &= ~Mesh.Flags.AxisAligned;
                    }
                    if (version < 38)
                    {
                        flags |= Mesh.Flags.RenderStaticShadow;
                    }

                    Mesh referenceMesh = new Mesh(tf, null, strName, null);
                    referenceMesh.Priority = 1.0f;
                    referenceMesh.SetFlags(flags);
                    referenceMesh.SetShapesType(ShapeType.TriMesh);
                    referenceMesh.SetCollisionEnabled(collisionEnabled);
                    referenceMesh.SetupLighting();

                    for (int j = 0; j < numInstances; ++j)
                    {
                        Matrix mat = TF.ReadMatrix(sr);

                        Mesh instanceMesh = new Mesh(tf, null, strName, referenceMesh);
                        instanceMesh.Instantiate();
                        rc.CreateGeoms(instanceMesh);
                        instanceMesh.CreateShapes(Color.White);
                        instanceMesh.CreateSelectionShapes();
                        instanceMesh.EnableCollision(referenceMesh.IsFlagSet(Mesh.Flags.Collision));
                        instanceMesh.Transform = mat;
                        meshes.Add(instanceMesh);

                        if (version >= 33)
                        {
                            instanceMesh.DeltaHeight = sr.ReadSingle();
                        }
                    }
                }
                else
                {
                    for (int j = 0; j < numInstances; ++j)
                    {
                        TF.ReadMatrix(sr);
                        if (version >= 33)
                        {
                            sr.ReadSingle();
                        }
                    }
                }
            }

            // For files below 31 the stored matrix, with its Z replaced by trackRelativeHeight,
            // becomes every handle's transform.
            if (version < 31)
            {
                Matrix matInv = TF.ReadMatrix(sr);
                matInv.M43 = trackRelativeHeight;
                if (trackType == TrackType.Motocross)
                {
                    for (int i = 0; i < handles.Count; ++i)
                    {
                        handles[i].Transform = matInv;
                    }

                    // set to hyper
                    trackType = TrackType.HyperCross;
                }
            }

            // Every later field exists only from the version that tests for it, so files from
            // older versions keep Reset's defaults for those fields.
            numSmoothPasses = sr.ReadInt32();

            if (version >= 32)
            {
                ambientLightColor = TF.ReadVector3(sr);
                sunLightColor = TF.ReadVector3(sr);
                sunAzimuth = sr.ReadSingle();
                sunElevation = sr.ReadSingle();
            }

            if (version >= 34)
            {
                particlesColor = TF.ReadColor(sr);
                strParticlesTextureName = TF.ReadString(sr);
            }

            if (version >= 35)
            {
                strSkyBoxTextureName = TF.ReadString(sr);
            }

            if (version >= 37)
            {
                tileRepeat = sr.ReadSingle();
            }

            if (version >= 39)
            {
                strLogoTextureName = TF.ReadString(sr);
            }

            if (version >= 40)
            {
                raceNumLaps = sr.ReadInt32();
            }

            // Give every handle at least one segment.
            for (int i = 0; i < handles.Count; ++i)
            {
                // Build indexes segments.Count - 1 for every handle, so each empty handle gets one
                // default segment carrying the handle's width, smooth and banking.
                Handle handle = handles[i];
                if (handle.segments.Count == 0)
                {
                    Segment segment = new Segment(handle);
                    segment.width = (int)handle.Width;
                    segment.smooth = (int)handle.Smooth;
                    segment.banking = (int)handle.Banking;
                    handle.segments.Add(segment);
                }
            }

            sr.Close();
        }

        /// <summary>
        /// Writes the version 40 layout only: header, colours, handles with segments, terrain
        /// settings, texture names, reference meshes with their instances, then lighting,
        /// particles, sky, tiling, logo and laps. No track type is written, which relies on Reset's
        /// HyperCross default when reading. Any change must be mirrored in ReadFromStream.
        /// </summary>
        internal void WriteToStream(FileStream output)
        {
            BinaryWriter sw = new BinaryWriter(output);
            if (sw == null)
                throw new Exception("File could not be open for writing.\n");

            sw.Write(FILETYPE);
            sw.Write(40);

            TF.WriteColor(sw, colorT1A);
            TF.WriteColor(sw, colorT2A);
            TF.WriteColor(sw, colorOT);

            sw.Write(handles.Count);

            foreach (Handle handle in handles)
            {
                TF.WriteMatrix(sw, handle.wayPoint.transform);
                sw.Write(handle.wayPoint.width);
                sw.Write(handle.wayPoint.smooth);
                sw.Write(handle.wayPoint.banking);
                sw.Write(handle.wayPoint.gate);
                sw.Write(handle.wayPoint.chronoLine);
                sw.Write(handle.wayPoint.height);
                sw.Write(handle.wayPoint.diffuseAlpha);
                sw.Write(handle.wayPoint.heightAlpha);
                sw.Write(handle.pitch);
                sw.Write(handle.segments.Count);
                foreach (Segment segment in handle.segments)
                {
                    sw.Write((int)segment.type);
                    sw.Write(segment.length);
                    sw.Write(segment.height);
                    sw.Write(segment.width);
                    sw.Write(segment.endHeight);
                    sw.Write(segment.smooth);
                    sw.Write(segment.rotation);
                    sw.Write(segment.banking);
                }
            }

            sw.Write(heightMapUnitHeight);
            sw.Write(numNodesPerSideBeforeCreation);
            sw.Write(length);
            sw.Write(Height);

            WriteTextures(sw);

            int numMeshes = 0;
            // Counts reference meshes first, because the reader needs the count before the
            // entries.
            foreach (Mesh mesh in tf.Meshes)
            {
                if (mesh.IsReference)
                {
                    numMeshes++;
                }
            }
            sw.Write(numMeshes);
            foreach (Mesh mesh in tf.Meshes)
            {
                if (mesh.IsReference)
                {
                    TF.WriteString(sw, mesh.Name);
                    bool[] collisionEnabled = mesh.GetCollisionEnabled();
                    sw.Write(collisionEnabled.Length);
                    for (int j = 0; j < collisionEnabled.Length; j++)
                    {
                        sw.Write(collisionEnabled[j]);
                    }
                    sw.Write((int)mesh.Flags_);
                    sw.Write(mesh.numInstances);

                    foreach (Mesh instance in mesh.instances)
                    {
                        TF.WriteMatrix(sw, instance.Transform);
                        sw.Write(instance.DeltaHeight);
                    }
                }
            }

            sw.Write(numSmoothPasses);

            TF.WriteVector3(sw, ambientLightColor);
            TF.WriteVector3(sw, sunLightColor);
            sw.Write(sunAzimuth);
            sw.Write(sunElevation);

            TF.WriteColor(sw, particlesColor);
            TF.WriteString(sw, strParticlesTextureName);

            TF.WriteString(sw, strSkyBoxTextureName);

            sw.Write(tileRepeat);

            TF.WriteString(sw, strLogoTextureName);

            sw.Write(raceNumLaps);

            sw.Close();
        }

        private void ReadTextures(BinaryReader ar)
        {
            // This order must match WriteTextures, since names are stored without tags.
            ReadTextureFromString(out strTileTextureName, out tileTexture, ar);
            ReadTextureFromString(out strMainTextureNames[0], out mainTextures[0], ar);
            ReadTextureFromString(out strMainTextureNames[1], out mainTextures[1], ar);
            ReadTextureFromString(out strHeightTextureNames[0], out heightTextures[0], ar);
            ReadTextureFromString(out strHeightTextureNames[1], out heightTextures[1], ar);
        }

        private void WriteTextures(BinaryWriter aw)
        {
            TF.WriteString(aw, strTileTextureName);
            TF.WriteString(aw, strMainTextureNames[0]);
            TF.WriteString(aw, strMainTextureNames[1]);
            TF.WriteString(aw, strHeightTextureNames[0]);
            TF.WriteString(aw, strHeightTextureNames[1]);
        }

        private int numFilesLoaded;

        /// <summary>
        /// An empty name yields a null texture and does not advance the progress count.
        /// </summary>
        void ReadTextureFromString(out string strName, out Texture2D texture, BinaryReader ar)
        {
            strName = TF.ReadStringNoExt(ar);
            if (strName != "")
            {
                tf.Progress(41 + numFilesLoaded, string.Format("Loading {0}", strName));
                texture = tf.SafeLoad<Texture2D>(strName);
                numFilesLoaded++;
            }
            else
            {
                texture = null;
            }
        }

        void LoadTexture(string strName, out Texture2D texture)
        {
            if (strName != "")
            {
                texture = tf.SafeLoad<Texture2D>(strName);
            }
            else
            {
                texture = null;
            }
        }

        /// <summary>
        /// Loads by the current names without reporting progress; LoadTexture leaves an empty name
        /// as null.
        /// </summary>
        public void ReloadTextures()
        {
            LoadTexture(strTileTextureName, out tileTexture);
            LoadTexture(strMainTextureNames[0], out mainTextures[0]);
            LoadTexture(strMainTextureNames[1], out mainTextures[1]);
            LoadTexture(strHeightTextureNames[0], out heightTextures[0]);
            LoadTexture(strHeightTextureNames[1], out heightTextures[1]);
        }

        /// <summary>
        /// Restores defaults: HyperCross, a 51200-unit terrain of 512 nodes (100 per node), tiling
        /// 70, the cursor waypoint at the terrain centre, reset bounds, default colours and names,
        /// three laps. It finishes by releasing loaded textures.
        /// </summary>
        void Reset()
        {
            trackType = TrackType.HyperCross;
            length = 51200;
            numNodesPerSideBeforeCreation = 512;
            tileRepeat = 70;

            vertexPos = 0;
            indexPos = 0;

            Matrix transform = Matrix.Identity;
            transform.M41 = length / 2;
            transform.M42 = length / 2;
            boundingVolumeMin = new Vector3(1.0e+10f, 1.0e+10f, 1.0e+10f);
            boundingVolumeMax = new Vector3(-1.0e+10f, -1.0e+10f, -1.0e+10f);
            currentWayPoint.transform = transform;

            trackRelativeHeight = -100;
            heightMapUnitHeight = BAJA_DIST_FRONT_TO_BACK;

            colorT1A = new Color(223, 208, 181, 255);
            colorT2A = new Color(255, 255, 255, 255);
            colorOT = new Color(181, 150, 95, 255);

            strSkyBoxTextureName = strDEFAULT_SKYBOX_NAME;

            strTileTextureName = strDEFAULT_TILE_TEXTURE_NAME;
            strMainTextureNames[0] = "";
            strHeightTextureNames[0] = "";
            strMainTextureNames[1] = "";
            strHeightTextureNames[1] = "";
            strLogoTextureName = "";
            strParticlesTextureName = "textures/Particle";
            particlesColor = colorT1A;

            raceNumLaps = 3;

            ReleaseAll();
        }

        /// <summary>
        /// Three floats read by the shader as one position: index along the mark, side ±1, and up 0
        /// or 1.
        /// </summary>
        internal struct VertexSkidMark
        {
            internal float pos;
            internal float side;
            internal float up;

            internal VertexSkidMark(float pos, float side, float up)
            {
                this.pos = pos;
                this.side = side;
                this.up = up;
            }

            internal static readonly VertexElement[] VertexElements =
            {
                new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            };
        }

        private List<VertexSkidMark> skidMarkV = new List<VertexSkidMark>();
        private VertexBuffer skidMarkVB;

        /// <summary>
        /// Builds one static triangle strip of three bands, one per consecutive pair of the side/up
        /// corners. Each band is 2 doubled start vertices, 2047 pairs, and 2 doubled end vertices,
        /// i.e. 4098 vertices, so 12294 in all. The doubled vertices create degenerate triangles
        /// that join the bands in one strip.
        /// </summary>
        private void CreateSkidMarkBuffers()
        {
            bool bTriangleStrip = true;

            skidMarkV.Clear();

            int first = 1;
            int j = 0;
            float[] sides = { -1.0f, -1.0f, +1.0f, +1.0f };
            float[] ups = { 0.0f, +1.0f, +1.0f, 0.0f };
            if (bTriangleStrip)
            {
                for (first = 0; first < 3; first++)
                {
                    j = first;
                    skidMarkV.Add(new VertexSkidMark(1, sides[j], ups[j]));
                    skidMarkV.Add(new VertexSkidMark(1, sides[j], ups[j]));

                    for (int i = 0; i < 2047; ++i)
                    {
                        for (int k = 0; k < 2; k++)
                        {
                            j = first + k;
                            skidMarkV.Add(new VertexSkidMark(i + 1, sides[j], ups[j]));
                        }
                    }

                    j = first + 1;
                    skidMarkV.Add(new VertexSkidMark(2047, sides[j], ups[j]));
                    skidMarkV.Add(new VertexSkidMark(2047, sides[j], ups[j]));
                }
            }
            else
            {
                for (int i = 0; i < 2047; ++i)
                {
                    for (int k = 0; k < 2; k++)
                    {
                        j = first + k;
                        skidMarkV.Add(new VertexSkidMark(i + 1, sides[j], ups[j]));
                    }
                }
            }

            VertexSkidMark[] v = skidMarkV.ToArray();
            skidMarkVB = new VertexBuffer(graphicsDevice, new VertexDeclaration(VertexSkidMark.VertexElements), v.Length, BufferUsage.None);
            skidMarkVB.SetData(v);
        }

        /// <summary>
        /// Draws the same shared strip for every texture info of every ready, enabled skid mark,
        /// changing only skidMarkInfo. The primitive count is vertices - 2, 12292 triangles, as a
        /// strip of N vertices has N - 2 triangles.
        /// </summary>
        internal void DrawSkidMarks(List<SkidMark> skidMarks)
        {
            terrainEffect.CurrentTechnique = terrainEffect.Techniques["SkidMark"];
            graphicsDevice.SetVertexBuffer(skidMarkVB);
            terrainEffect.Parameters["Start"].SetValue(new Vector2(0, 0));
            terrainEffect.Parameters["Scale"].SetValue(1);
            terrainEffect.Parameters["SkidMarkUnitLength"].SetValue(1.0f / SkidMark.TEXTURESIZE);
            terrainEffect.Parameters["SkidMarkUnitOffset"].SetValue(0.5f / SkidMark.TEXTURESIZE);
            terrainEffect.Parameters["SkidMarkTextureSize"].SetValue(SkidMark.TEXTURESIZE);

            TF.D3DPERF_BeginEvent(0xFFFFFFFF, "DrawSkidMarks");

            int numPasses = terrainEffect.CurrentTechnique.Passes.Count;
            int numVertices = skidMarkV.Count - 2;

            for (int i = 0; i < skidMarks.Count; ++i)
            {
                if (skidMarks[i].Ready && skidMarks[i].IsRenderEnabled)
                {
                    SkidMark.SkidMarkTexture[] textures = skidMarks[i].GetInfos();
                    for (int j = 0; j < SkidMark.NUMTEXTURES; ++j)
                    {
                        terrainEffect.Parameters["skidMarkInfo"].SetValue(textures[j].t);
                        for (int pass = 0; pass < numPasses; ++pass)
                        {
                            EffectPass p = terrainEffect.CurrentTechnique.Passes[pass];
                            p.Apply();
                            graphicsDevice.DrawPrimitives(PrimitiveType.TriangleStrip, 0, numVertices);
                        }
                    }
                }
            }

            TF.D3DPERF_EndEvent();
        }

        /// <summary>
        /// Fractions of the viewport width passed to the map effect as window position and size.
        /// </summary>
        private Vector2 windowPos = new Vector2(0.7f, 0.0f);
        private Vector2 windowSize = new Vector2(0.3f, 0.3f);

        /// <summary>
        /// Draws the baked track colour and then the baked gates around the rider: the sprite
        /// origin is the rider's node position with Y flipped against the texture rows. For example
        /// Pos (25600, 10000) with length 51200 and nodeLength 100 gives origin (256, 412). Scale 2
        /// makes each node 2 pixels. Nothing is drawn before the colour texture exists.
        /// </summary>
        internal void DrawMap(Vector3 Pos, Color color, float rotation)
        {
            if (mainTextures[0] != null)
            {
                TF.D3DPERF_BeginEvent(0xFFFFFFFF, "DrawMap");

                tf.customSpriteEffect.Parameters["Texture"].SetValue(mainTextures[0]);
                tf.customSpriteEffect.Parameters["MatrixTransform"].SetValue(Matrix.Identity);
                tf.customSpriteEffect.Parameters["AlphaMultiplier"].SetValue(0.75f);
                tf.customSpriteEffect.Parameters["AmbientLightColor"].SetValue(tf.AmbientLightColor);
                tf.customSpriteEffect.Parameters["ShadowTexture"].SetValue(shadowTextures[0]);
                tf.customSpriteEffect.Parameters["AlphaTexture"].SetValue(alphaMap);
                tf.customSpriteEffect.Parameters["DetailTexture"].SetValue(tileTexture);
                tf.customSpriteEffect.Parameters["WindowPos"].SetValue(windowPos * tf.ViewportSize.X);
                tf.customSpriteEffect.Parameters["WindowSize"].SetValue(windowSize * tf.ViewportSize.X);

                tf.customSpriteEffect.CurrentTechnique = tf.customSpriteEffect.Techniques["Terrain"];
                tf.customSpriteEffect.CurrentTechnique.Passes[0].Apply();
                tf.customSpriteBatch.Draw(mainTextures[0], new Vector2(tf.ViewportSize.X * mapPosX, tf.ViewportSize.X * mapPosY), null,
                    new Color(192, 192, 192, 255), -rotation, new Vector2(Pos.X, length - Pos.Y) / nodeLength, mapScale, SpriteEffects.None, 0.2f);

                tf.customSpriteEffect.CurrentTechnique = tf.customSpriteEffect.Techniques["BakedGates"];
                tf.customSpriteEffect.CurrentTechnique.Passes[0].Apply();
                tf.customSpriteBatch.Draw(bakedGatesTexture, new Vector2(tf.ViewportSize.X * mapPosX, tf.ViewportSize.X * mapPosY), null,
                    new Color(192, 192, 192, 255), -rotation, new Vector2(Pos.X, length - Pos.Y) / nodeLength, mapScale, SpriteEffects.None, 0.2f);

                TF.D3DPERF_EndEvent();
            }
        }

        /// <summary>
        /// Offsets the arrow from the map anchor by the rider's position, with Y negated, at 2
        /// pixels per node, and centres it at (16, 16) with scale 0.75.
        /// </summary>
        internal void DrawBikeOnMap(Vector3 Pos, Color color, float rotation)
        {
            tf.SetupRenderStates();

            tf.customSpriteEffect.CurrentTechnique = tf.customSpriteEffect.Techniques["BakedGates"];
            tf.customSpriteEffect.CurrentTechnique.Passes[0].Apply();
            tf.customSpriteBatch.Draw(arrowTexture, new Vector2(tf.ViewportSize.X * mapPosX, tf.ViewportSize.X * mapPosY) + new Vector2(Pos.X, -Pos.Y) * mapScale / nodeLength, null,
                color, rotation, new Vector2(16, 16), 0.75f, SpriteEffects.None, 0.1f);
        }

        /// <summary>
        /// Ends the caller's sprite batch, draws the top-left and bottom-right sixteenths of
        /// textures with point sampling (a 512-wide texture gives 32 × 32 crops scaled to 256), and
        /// restarts the batch with alpha blend and linear-wrap sampling. It must run while
        /// tf.spriteBatch is begun.
        /// </summary>
        internal void DrawTextures()
        {
            TF.D3DPERF_BeginEvent(0xFFFFFFFF, "DrawTextures");

            Texture2D respire = tf.SafeLoad<Texture2D>("Textures/respire_hf");
            int hw = heightTextures[0].Width;
            int mw = mainTextures[0].Width;
            int rw = respire.Width;

            tf.spriteBatch.End();

            tf.spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque);

            graphicsDevice.SamplerStates[0] = SamplerState.PointWrap;

            tf.spriteBatch.Draw(respire, new Rectangle(256, 256, 256, 256), new Rectangle(0, 0, rw / 16, rw / 16), Color.White);
            tf.spriteBatch.Draw(respire, new Rectangle(512, 256, 256, 256), new Rectangle(rw * 15 / 16, rw * 15 / 16, rw / 16, rw / 16), Color.White);
            tf.spriteBatch.End();

            tf.customSpriteEffect.Parameters["MatrixTransform"].SetValue(Matrix.Identity);
            tf.customSpriteEffect.Parameters["AlphaMultiplier"].SetValue(1);
            tf.customSpriteEffect.Parameters["ColorMultiplier"].SetValue(1);
            tf.customSpriteEffect.Parameters["TextureSingle"].SetValue(heightTextures[0]);
            tf.customSpriteEffect.CurrentTechnique = tf.customSpriteEffect.Techniques["Single"];
            tf.customSpriteBatch.Begin(SpriteSortMode.Immediate, TF.AlphaBlend);
            tf.customSpriteEffect.CurrentTechnique.Passes[0].Apply();
            TF.D3DPERF_BeginEvent(0xFFFFFFFF, "Draw Single Texture");
            tf.customSpriteBatch.Draw(heightTextures[1], new Rectangle(256, 0, 256, 256), new Rectangle(0, 0, hw / 16, hw / 16), Color.White);
            TF.D3DPERF_EndEvent();
            tf.customSpriteBatch.Draw(heightTextures[1], new Rectangle(512, 0, 256, 256), new Rectangle(hw * 15 / 16, hw * 15 / 16, hw / 16, hw / 16), Color.White);
            tf.customSpriteBatch.End();

            tf.spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
            graphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;

            TF.D3DPERF_EndEvent();
        }

        /// <summary>
        /// Same batch handling as DrawTextures, drawing whole textures instead of corner crops.
        /// </summary>
        internal void DrawTextures2()
        {
            TF.D3DPERF_BeginEvent(0xFFFFFFFF, "DrawTextures");

            Texture2D respire = tf.SafeLoad<Texture2D>("Textures/respire_hf");
            int hw = heightTextures[0].Width;
            int mw = mainTextures[0].Width;
            int rw = respire.Width;

            tf.spriteBatch.End();

            tf.spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque);
            if (mainTextures[0] != null)
            {
                tf.spriteBatch.Draw(mainTextures[0], new Rectangle(0, 0, 256, 256), Color.White);
            }
            tf.spriteBatch.Draw(respire, new Rectangle(256, 256, 256, 256), Color.White);
            tf.spriteBatch.Draw(respire, new Rectangle(512, 256, 256, 256), Color.White);
            tf.spriteBatch.End();

            tf.customSpriteEffect.Parameters["MatrixTransform"].SetValue(Matrix.Identity);
            tf.customSpriteEffect.Parameters["AlphaMultiplier"].SetValue(1);
            tf.customSpriteEffect.Parameters["ColorMultiplier"].SetValue(1);
            tf.customSpriteEffect.Parameters["TextureSingle"].SetValue(heightTextures[0]);
            tf.customSpriteEffect.CurrentTechnique = tf.customSpriteEffect.Techniques["Single"];
            tf.customSpriteBatch.Begin(SpriteSortMode.Immediate, TF.AlphaBlend);
            tf.customSpriteEffect.CurrentTechnique.Passes[0].Apply();
            TF.D3DPERF_BeginEvent(0xFFFFFFFF, "Draw Single Texture");
            tf.customSpriteBatch.Draw(heightTextures[0], new Rectangle(256, 0, 256, 256), Color.White);
            TF.D3DPERF_EndEvent();
            tf.customSpriteBatch.Draw(heightTextures[1], new Rectangle(512, 0, 256, 256), Color.White);
            tf.customSpriteBatch.Draw(heightTextures[1], new Rectangle(768, 0, 256, 256), Color.White);
            tf.customSpriteBatch.End();

            tf.spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);

            TF.D3DPERF_EndEvent();
        }

        /// <summary>
        /// Same layout as DrawTextures2, with the two baked shadow textures in the second row.
        /// </summary>
        internal void DrawTextures3()
        {
            TF.D3DPERF_BeginEvent(0xFFFFFFFF, "DrawTextures");

            Texture2D respire = tf.SafeLoad<Texture2D>("Textures/respire_hf");
            int hw = heightTextures[0].Width;
            int mw = mainTextures[0].Width;
            int rw = respire.Width;

            tf.spriteBatch.End();

            tf.spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque);
            if (mainTextures[0] != null)
            {
                tf.spriteBatch.Draw(mainTextures[0], new Rectangle(0, 0, 256, 256), Color.White);
            }
            tf.spriteBatch.Draw(shadowTextures[0], new Rectangle(256, 256, 256, 256), Color.White);
            tf.spriteBatch.Draw(shadowTextures[1], new Rectangle(512, 256, 256, 256), Color.White);
            tf.spriteBatch.End();

            tf.customSpriteEffect.Parameters["MatrixTransform"].SetValue(Matrix.Identity);
            tf.customSpriteEffect.Parameters["AlphaMultiplier"].SetValue(1);
            tf.customSpriteEffect.Parameters["ColorMultiplier"].SetValue(1);
            tf.customSpriteEffect.Parameters["TextureSingle"].SetValue(heightTextures[0]);
            tf.customSpriteEffect.CurrentTechnique = tf.customSpriteEffect.Techniques["Single"];
            tf.customSpriteBatch.Begin(SpriteSortMode.Immediate, TF.AlphaBlend);
            tf.customSpriteEffect.CurrentTechnique.Passes[0].Apply();
            TF.D3DPERF_BeginEvent(0xFFFFFFFF, "Draw Single Texture");
            tf.customSpriteBatch.Draw(heightTextures[0], new Rectangle(256, 0, 256, 256), Color.White);
            TF.D3DPERF_EndEvent();
            tf.customSpriteBatch.Draw(heightTextures[1], new Rectangle(512, 0, 256, 256), Color.White);
            tf.customSpriteBatch.End();

            tf.spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);

            TF.D3DPERF_EndEvent();
        }

        /// <summary>
        /// Tilts +Y down by the elevation around X, then turns it by the azimuth around Z. The
        /// defaults 0.42 and 0.46 give about (0.405, 0.818, -0.408).
        /// </summary>
        private void SetLights()
        {
            tf.AmbientLightColor = ambientLightColor;

            tf.DirectionalLightDiffuseColor = sunLightColor;

            Vector3 dirLightDir = Vector3.UnitY;
            dirLightDir = Vector3.TransformNormal(dirLightDir, Matrix.CreateRotationX(-sunElevation));
            dirLightDir = Vector3.TransformNormal(dirLightDir, Matrix.CreateRotationZ(-sunAzimuth));
            tf.DirectionalLightDirection = dirLightDir;
        }

        public void ForEachSelectedMesh(MeshFunc meshFunc)
        {
            for (int i = 0; i < meshes.Count; ++i)
            {
                if (meshes[i].Selected)
                {
                    meshFunc(meshes[i]);
                }
            }
        }

        public void SelectEveryMesh(bool selected)
        {
            for (int i = 0; i < meshes.Count; ++i)
            {
                meshes[i].Selected = selected;
            }
        }

        public Mesh SelectedMesh
        {
            get
            {
                for (int i = 0; i < meshes.Count; ++i)
                {
                    if (meshes[i].Selected)
                    {
                        return meshes[i];
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Returns -2 for null and -1 (from IndexOf) for a mesh not in the list.
        /// </summary>
        public int GetMeshIndex(global::GalteZo.SkinnedModel.Mesh mesh)
        {
            if (mesh == null)
            {
                return -2;
            }
            return meshes.IndexOf(mesh);
        }

        /// <summary>
        /// Creates an instance of the reference mesh with geometry and selection shapes, which
        /// needs rc; an out-of-range index, including -1, appends it.
        /// </summary>
        public global::GalteZo.SkinnedModel.Mesh AddMesh(global::GalteZo.SkinnedModel.Mesh referenceMesh, int index)
        {
            global::GalteZo.SkinnedModel.Mesh instanceMesh = new global::GalteZo.SkinnedModel.Mesh(tf, null, referenceMesh.Name, referenceMesh);
            instanceMesh.Instantiate();
            rc.CreateGeoms(instanceMesh);
            instanceMesh.CreateShapes(Color.White);
            instanceMesh.CreateSelectionShapes();
            if (index >= 0 && index < meshes.Count)
            {
                meshes.Insert(index, instanceMesh);
            }
            else
            {
                meshes.Add(instanceMesh);
            }

            return instanceMesh;
        }

        public void RemoveMesh(global::GalteZo.SkinnedModel.Mesh instanceMesh)
        {
            meshes.Remove(instanceMesh);
        }

        /// <summary>
        /// Returns true when at least one selected instance was destroyed.
        /// </summary>
        public bool DeleteMesh()
        {
            bool modified = false;
            for (int i = 0; i < meshes.Count; ++i)
            {
                while (i < meshes.Count && meshes[i].Selected)
                {
                    meshes[i].Destroy();
                    modified = true;
                }
            }
            return modified;
        }

        /// <summary>
        /// Destroys every instance before clearing the list.
        /// </summary>
        private void DeleteMeshes()
        {
            for (int i = 0; i < meshes.Count; ++i)
            {
                meshes[i].Destroy();
            }
            meshes.Clear();
        }
    }
}
