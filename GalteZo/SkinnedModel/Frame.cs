/*
 * Ties one bone of a skinned mesh to its physics, and to optional debug and selection shapes. The
 * shape type, centre and lengths come from the model's per-bone FrameInfo, which is shared by all
 * instances, and they feed the geoms, the body's mass and the drawn shapes alike. CreateGeom adds
 * one geom per physics-scene space, and CreateBody attaches the geoms that already exist, so the
 * two can run in either order. Merge makes several frames share one body. Update pushes the
 * animated pose into the physics, and UpdateState pulls the simulated pose back into the mesh's
 * render transforms.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Ode;

namespace GalteZo.SkinnedModel
{
    // One bone of a skinned model, with its physics (body and geoms) and its debug shape.
    public class Frame
    {
        #region Constructor
        internal Frame(Mesh parentMesh, int index)
        {
            this.parentMesh = parentMesh;
            this.frameIndex = index;
            // Average sizing is the default; the Maximize and NoFillGaps variants override it.
            SetCenterLength(CenterLengthType.Average);
        }
        #endregion
        #region Shape Sizing
        // centre and lengths of the bone's vertices (GeometryOnly) or of the vertices and the child bones (the gaps filled)
        private void SetCenterLength(CenterLengthType type)
        {
            // Lengths and centre are copied at this moment, so a new sizing reaches only the
            // geoms, bodies and shapes created afterwards.
            CenterLength centerLength = Info.centerLength[(int)type];
            lengths = centerLength.lengths;
            shapeLocalTransform = Matrix.CreateTranslation(centerLength.center);
        }

        public void Maximize()
        {
            SetCenterLength(CenterLengthType.MinMax);
        }

        public void MaximizeNoFillGaps()
        {
            SetCenterLength(CenterLengthType.MinMaxGeometryOnly);
        }

        public void NoFillGaps()
        {
            SetCenterLength(CenterLengthType.AverageGeometryOnly);
        }

        private float SphereRadius
        {
            // The mean of the three half-lengths. Example: lengths (2, 4, 6) give a radius of 12 /
            // 6 = 2.
            get { return (lengths.X + lengths.Y + lengths.Z) / 6; }
        }

        private float WheelRadius
        {
            // The axle runs along X, so the radius is half the larger of Y and Z. Example: Y 60
            // and Z 50 give 30.
            get { return System.Math.Max(lengths.Y, lengths.Z) / 2; }
        }

        // The geom relative to the bone: a cone's axis (its Z) lies along the bone's X (the axle); trimesh vertices are in bone space.
        private Matrix GeomLocalTransform
        {
            get
            {
                switch (ShapeType)
                {
                    case ShapeType.ConeX:
                        // Row vectors apply the rotation first, turning the cone's Z onto X, and
                        // then the translation to the shape's centre.
                        return Matrix.CreateRotationY(MathHelper.PiOver2) * shapeLocalTransform;
                    case ShapeType.TriMesh:
                        return Matrix.Identity;
                    default:
                        return shapeLocalTransform;
                }
            }
        }
        #endregion
        #region Creation
        internal void CreateShape(Color color)
        {
            GraphicsDevice graphicsDevice = parentMesh.tf.GraphicsDevice;
            BasicEffect basicEffect = parentMesh.tf.basicEffect;
            // Triangle-mesh frames and frames with no shape get no debug shape.
            switch (ShapeType)
            {
                case ShapeType.Box:
                    shape = new DS.Box(graphicsDevice, basicEffect, lengths);
                    break;
                case ShapeType.Sphere:
                    shape = new DS.Sphere(graphicsDevice, basicEffect, SphereRadius);
                    break;
                case ShapeType.ConeX:
                    shape = new DS.CylinderZ(graphicsDevice, basicEffect, WheelRadius, lengths.X);
                    break;
                default:
                    return;
            }
            shape.color = color.ToVector3();
        }

        internal void CreateSelectionShape()
        {
            if (ShapeType == ShapeType.None)
                return;
            // Made 10% larger than the bone's shape, so it shows around the shape rather than
            // inside it.
            selectionShape = new DS.Box(parentMesh.tf.GraphicsDevice, parentMesh.tf.basicEffect, lengths * 1.1f);
            selectionShape.color = Vector3.Zero;
            selectionShape.emissiveColor = Color.Red.ToVector3();
        }

        internal void CreateGeom(Space space, ThreadVariables threadVariables)
        {
            FrameInfo info = Info;
            Geom geom;
            switch (ShapeType)
            {
                case ShapeType.Box:
                    geom = new Ode.Box(space, lengths);
                    break;
                case ShapeType.Sphere:
                    geom = new Ode.Sphere(space, SphereRadius);
                    break;
                case ShapeType.ConeX:
                    geom = new Cone(space, WheelRadius, lengths.X);
                    break;
                case ShapeType.TriMesh:
                    // A triangle-mesh frame with no indices gets no geom.
                    if (info.Indices == null)
                        return;
                    // The triangle data is built once, stored in the shared FrameInfo, and reused
                    // by every instance and every physics scene.
                    if (info.triMeshData == null)
                        info.triMeshData = new TriMeshData(info.vertices, info.Indices, 4, 20.0f);
                    geom = new TriMesh(space, (TriMeshData)info.triMeshData, threadVariables);
                    break;
                default:
                    return;
            }
            geom.Data = this;
            if (geoms == null)
                geoms = new List<Geom>();
            geoms.Add(geom);
            // With a body, the geom rides on it at a fixed offset. Without one, it is placed as a
            // static geom and moved only by Update.
            if (body != null)
            {
                geom.Body = body;
                geom.OffsetTransform = GeomLocalTransform * bodyOffset;
            }
            else
            {
                geom.Transform = GeomLocalTransform * WorldTransform;
            }
        }

        internal void CreateSelectionGeom(Space space, ThreadVariables threadVariables)
        {
            FrameInfo info = Info;
            // Frames with no selection indices cannot be picked. The selection triangle data is
            // cached separately from the collision data.
            if (info.SelectionIndices == null)
                return;
            if (info.selectionTriMeshData == null)
                info.selectionTriMeshData = new TriMeshData(info.vertices, info.SelectionIndices);
            selectionGeom = new TriMesh(space, (TriMeshData)info.selectionTriMeshData, threadVariables);
            // Data is set to this frame, so a ray hit found by RaceScene.Click returns the Frame
            // itself.
            selectionGeom.Data = this;
            selectionGeom.Transform = WorldTransform;
        }

        // The body sits at the centre of the shape, where its mass is, with the model's axes: a bone's axes may look elsewhere
        // (the bike's front is the main frame bone's Down, Bike.Forward, and its body's +Y, where Bike pushes).
        internal void CreateBody(World world)
        {
            if (ShapeType == ShapeType.None)
                return;
            body = new Body(world);
            body.Data = this;
            bodyOwner = true;
            Matrix shapeWorld = ShapeWorldTransform, axes = parentMesh.Transform;
            axes.Translation = shapeWorld.Translation;
            // bodyOffset is chosen so that bodyOffset times the body's transform gives back the
            // bone's world transform, which is how PhysicsTransform reads it.
            bodyOffset = WorldTransform * Matrix.Invert(axes);
            body.Transform = axes;

            Mass mass = new Mass();
            switch (ShapeType)
            {
                case ShapeType.Sphere:
                    mass.SetSphere(density, SphereRadius);
                    break;
                case ShapeType.ConeX:
                    mass.SetMassWheel(density, WheelRadius, 0, lengths.X);
                    break;
                // Boxes and triangle meshes both get box mass from the lengths.
                default:
                    mass.SetBox(density, lengths);
                    break;
            }
            Matrix turn = shapeWorld * Matrix.Invert(axes);     // the shape's axes in the body's
            turn.Translation = Vector3.Zero;
            // The mass was built in the shape's own axes, so its inertia tensor is rotated into
            // the body's axes as turnᵀ · I · turn.
            mass.I = Matrix.Transpose(turn) * (Matrix)mass.I * turn;
            body.Mass = mass;

            if (geoms != null)
            {
                for (int i = 0; i < geoms.Count; i++)
                {
                    geoms[i].Body = body;
                    geoms[i].OffsetTransform = GeomLocalTransform * bodyOffset;
                }
            }
        }

        // The first frame keeps its body; the others drop theirs and their geoms ride on the first one's.
        public static void Merge(Frame[] frames)
        {
            // frames[0] must have a body, since its transform sets every other frame's offset.
            Body body = frames[0].body;
            for (int i = 1; i < frames.Length; i++)
            {
                Frame frame = frames[i];
                if (frame.bodyOwner)
                    frame.body.Destroy();
                frame.body = body;
                frame.bodyOwner = false;
                // The offset is taken from the shared body's current transform, so each frame
                // keeps its present pose relative to that body.
                frame.bodyOffset = frame.WorldTransform * Matrix.Invert(body.Transform);
                if (frame.geoms != null)
                {
                    for (int j = 0; j < frame.geoms.Count; j++)
                    {
                        frame.geoms[j].Body = body;
                        frame.geoms[j].OffsetTransform = frame.GeomLocalTransform * frame.bodyOffset;
                    }
                }
            }
        }
        #endregion
        #region Destruction
        internal void DestroyPhysics()
        {
            if (geoms != null)
            {
                for (int i = 0; i < geoms.Count; i++)
                    geoms[i].Destroy();
                geoms = null;
            }
            if (selectionGeom != null)
            {
                selectionGeom.Destroy();
                selectionGeom = null;
            }
            // Only the owner destroys the body, so frames that share a merged body do not destroy
            // it twice.
            if (bodyOwner)
                body.Destroy();
            body = null;
            bodyOwner = false;
        }

        internal void DestroyShape()
        {
            shape = null;
            selectionShape = null;
        }
        #endregion
        #region Update
        // The animated bone moves the physics: its body (the muscles' targets are set this way) or its static geoms.
        internal void Update()
        {
            if (body != null)
            {
                // Only the owner moves the body, placing it so that bodyOffset times the body
                // equals the animated bone. Frames sharing a merged body leave it alone.
                if (bodyOwner)
                    body.Transform = Matrix.Invert(bodyOffset) * WorldTransform;
            }
            else if (geoms != null)
            {
                Matrix transform = GeomLocalTransform * WorldTransform;
                for (int i = 0; i < geoms.Count; i++)
                    geoms[i].Transform = transform;
            }
            if (selectionGeom != null)
                selectionGeom.Transform = WorldTransform;
        }

        // The bone to render: where its body is, or following its parent bone.
        internal void UpdateState()
        {
            // Frames of a mesh with a referenceMesh never write the mesh's world transforms.
            if (parentMesh.referenceMesh != null)
                return;
            if (body != null)
            {
                parentMesh.SetWorldTransform(frameIndex, PhysicsTransform);
            }
            else
            {
                // Without a body, the bone's world transform is its local transform times the
                // parent's world transform. The parent must be updated first for that value to be
                // current, and a root bone with no body keeps its transform.
                int parent = parentMesh.modelInfo.skeletonHierarchy[frameIndex];
                if (parent >= 0)
                    parentMesh.SetWorldTransform(frameIndex, parentMesh.boneTransforms[frameIndex] * parentMesh.GetWorldTransform(parent));
            }
        }
        #endregion
        #region Rendering
        internal void Draw()
        {
            if (shape == null)
                return;
            // The cone rotation is included here so the drawn cylinder lines up with the geom.
            shape.transform = GeomLocalTransform * parentMesh.GetDrawTransform(frameIndex);
            shape.SetupLighting();
            shape.Draw();
        }

        internal void DrawSelected()
        {
            if (selectionShape == null)
                return;
            // The selection box uses the plain shape offset, since a box needs no cone rotation.
            selectionShape.transform = shapeLocalTransform * parentMesh.GetDrawTransform(frameIndex);
            selectionShape.SetupLighting();
            selectionShape.Draw();
        }
        #endregion
        #region Properties
        private FrameInfo Info
        {
            get { return parentMesh.modelInfo.frameInfo[frameIndex]; }
        }

        // The shape type lives in the model's FrameInfo (Mesh.SetShapesType), shared by all instances.
        public ShapeType ShapeType
        {
            // Stored as an int in the shared FrameInfo, so setting it changes the type for every
            // instance of the model.
            get { return (ShapeType)Info.shapeType; }
            set { Info.shapeType = (int)value; }
        }

        public Vector3 Lengths
        {
            get { return lengths; }
            set { lengths = value; }
        }

        public float Density
        {
            get { return density; }
            set { density = value; }
        }

        public Matrix ShapeLocalTransform
        {
            get { return shapeLocalTransform; }
            set { shapeLocalTransform = value; }
        }

        public Matrix ShapeWorldTransform
        {
            get { return shapeLocalTransform * WorldTransform; }
        }

        // The animated bone in world space.
        public Matrix WorldTransform
        {
            get { return parentMesh.GetWorldTransform(frameIndex); }
        }

        // The bone relative to its parent bone.
        public Matrix LocalTransform
        {
            get { return parentMesh.boneTransforms[frameIndex]; }
            set { parentMesh.boneTransforms[frameIndex] = value; }
        }

        // The bone in world space as simulated, or as animated when it has no body.
        public Matrix PhysicsTransform
        {
            // The reverse of the offset set up in CreateBody: bone = bodyOffset · body.
            get { return body != null ? bodyOffset * (Matrix)body.Transform : WorldTransform; }
        }
        #endregion
        #region Fields
        internal Mesh parentMesh;
        internal int frameIndex;

        internal Body body;
        /// <summary>
        /// False for frames that only borrow a body after Merge.
        /// </summary>
        internal bool bodyOwner;
        internal List<Geom> geoms;          // one per physics scene
        private Geom selectionGeom;
        private Matrix bodyOffset;          // the bone relative to its body

        internal float friction = 0.5f;     // wheel contact mu, set by Bike while controlled
        internal Vector3 collisionPosition; // average contact point with the static environment
        internal float collisionDepth;
        internal bool collidesWithDynamicObjects = true;
        // set by PhysicsScene.NearCallback, cleared before each collision pass
        internal bool JustCollidedWithStaticEnvironment;
        internal bool JustCollidedWithDynamicEnvironment;

        private Vector3 lengths;
        private Matrix shapeLocalTransform;
        /// <summary>
        /// The default density, used when CreateBody sets the mass.
        /// </summary>
        private float density = 0.001f;

        private DS.Shape shape;
        private DS.Shape selectionShape;
        #endregion
    }
}
