// Frame physics: a bone's geom and body follow the bone, the render follows the body, merged bones share one body; a reference mesh and
// its instances; an animation's poses built from its keyframes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GalteZo.SkinnedModel;
using Microsoft.Xna.Framework;
using Ode;
using Xunit;

namespace MXHD.Tests
{
    public class FrameTests
    {
        // A mesh as Mesh.Init builds one from a model's ModelInfo (no content: the Model itself is never touched here).
        // Bones: 0 root, 1 child of 0, 2 child of 1.
        static Mesh CreateMesh(Matrix local1, Matrix local2, Vector3 center, Vector3 lengths)
        {
            // These are the local bind transforms. Absolute transforms multiply a child's local by
            // its parent's absolute (row-vector order), so bone 2's absolute is local2 × local1.
            var bindPose = new List<Matrix> { Matrix.Identity, local1, local2 };
            var absolute = new List<Matrix> { Matrix.Identity, local1, local2 * local1 };
            var frameInfo = new List<FrameInfo>();
            string[] names = { "root", "a", "b" };
            for (int i = 0; i < 3; i++)
            {
                var info = new FrameInfo { name = names[i], frameIndex = i };
                // Only the Average slot is filled, and all three bones share the same centre and
                // lengths.
                info.centerLength[(int)CenterLengthType.Average] = new CenterLength { center = center, lengths = lengths };
                frameInfo.Add(info);
            }
            var modelInfo = new ModelInfo(bindPose, absolute, new List<int> { -1, 0, 1 }, frameInfo, false, false, Color.White);

            // The constructor is skipped, so every field the physics and render code read is set
            // by hand, including two states holding three matrices each.
            var mesh = (Mesh)RuntimeHelpers.GetUninitializedObject(typeof(Mesh));
            mesh.modelInfo = modelInfo;
            mesh.instances = new List<Mesh>();
            mesh.isRenderEnabled = true;
            mesh.boneTransforms = bindPose.ToArray();
            mesh.states = new Mesh.State[2];
            for (int s = 0; s < 2; s++)
            {
                mesh.states[s].worldTransforms = new Matrix[3];
                mesh.states[s].skinTransforms = new Matrix[3];
            }
            mesh.Transform = Matrix.Identity;
            // Instantiate is called only after Transform is set, as the last step of the set-up.
            mesh.Instantiate();
            return mesh;
        }

        /// <summary>
        /// Compares all 16 elements through Matrix's indexer, each within 1e-3.
        /// </summary>
        static void AssertNear(Matrix expected, Matrix actual)
        {
            for (int i = 0; i < 16; i++)
                Assert.True(System.Math.Abs(expected[i] - actual[i]) < 1e-3f, $"element {i}: expected {expected[i]}, got {actual[i]}");
        }

        [Fact]
        public void GeomAndBodyFollowTheBoneAndTheRenderFollowsTheBody()
        {
            Matrix local1 = Matrix.CreateRotationZ(0.3f) * Matrix.CreateTranslation(10, 20, 30);
            Matrix local2 = Matrix.CreateTranslation(0, 50, 0);
            Mesh mesh = CreateMesh(local1, local2, new Vector3(0, 5, 0), new Vector3(10, 20, 30));
            Frame a = mesh["a"], b = mesh["b"];
            // Only bone a gets a shape, so only a gets a geom and a body; b is left with neither.
            a.ShapeType = ShapeType.Box;
            a.Density = 0.001f;
            Matrix placement = Matrix.CreateRotationX(0.5f) * Matrix.CreateTranslation(1000, -200, 50);
            mesh.Transform = placement;
            var world = new World(new ThreadVariables());
            // Geoms are made before bodies.
            mesh.CreateGeoms(new SimpleSpace(null), new ThreadVariables());
            mesh.CreateBodies(world);

            Assert.Single(world.bodies);
            Assert.Null(b.body);
            Assert.Null(b.geoms);
            Matrix boneWorld = local1 * placement;
            // The box's centre (0, 5, 0) is an offset in bone space, so it is applied before the
            // bone's world transform.
            Matrix shapeWorld = Matrix.CreateTranslation(0, 5, 0) * boneWorld;
            Matrix bodyWorld = placement;       // the body: at the shape's centre, with the model's axes
            bodyWorld.Translation = shapeWorld.Translation;
            AssertNear(boneWorld, a.PhysicsTransform);
            AssertNear(shapeWorld, (Matrix)a.geoms[0].Transform);
            AssertNear(bodyWorld, (Matrix)a.body.Transform);
            // Mass is density times box volume: 0.001 × 10 × 20 × 30 = 6.
            Assert.Equal(0.001f * 10 * 20 * 30, a.body.Mass.mass, 3);

            // moving the mesh moves the body
            Matrix placement2 = Matrix.CreateRotationZ(1) * Matrix.CreateTranslation(0, 300, 0);
            mesh.Transform = placement2;
            AssertNear(local1 * placement2, a.PhysicsTransform);

            // the simulated pose is what gets rendered; the child bone without a body follows it
            Matrix simulated = Matrix.CreateRotationY(0.7f) * Matrix.CreateTranslation(5, 6, 7);
            a.body.Transform = simulated;
            mesh.UpdateState();
            // The bone keeps its bind-time offset from the body (boneWorld times the inverse of
            // bodyWorld), and the simulated body pose carries that offset along.
            Matrix renderedA = boneWorld * Matrix.Invert(bodyWorld) * simulated;
            AssertNear(renderedA, mesh.GetDrawTransform(1));
            // The bodiless child b is drawn at its local transform on top of its parent's rendered
            // transform.
            AssertNear(local2 * renderedA, mesh.GetDrawTransform(2));
        }

        [Fact]
        public void WheelConeAxisIsTheBoneXAxis()
        {
            // The lengths are 10 on X and 86 on Y; the cone's radius is half of 86, which is 43,
            // and its length lz is the 10 along X.
            Mesh mesh = CreateMesh(Matrix.CreateRotationZ(0.4f), Matrix.Identity, Vector3.Zero, new Vector3(10, 86, 80));
            Frame a = mesh["a"];
            a.ShapeType = ShapeType.ConeX;
            // A null space is passed because this test makes geoms only and no bodies.
            mesh.CreateGeoms(null, new ThreadVariables());

            var cone = (Cone)a.geoms[0];
            Assert.Equal(43, cone.radius, 3);
            Assert.Equal(10, cone.lz, 3);
            Vector3 axle = a.WorldTransform.Right;
            // The cone's local Z axis (column 2 of its rotation) matches the bone's X axis
            // (Right).
            Assert.True(Vector3.Distance(axle, (Vector3)cone.Rotation.col2) < 1e-4f);
        }

        [Fact]
        public void MergedFramesShareTheFirstOnesBody()
        {
            Mesh mesh = CreateMesh(Matrix.CreateTranslation(0, 0, 100), Matrix.CreateRotationX(0.2f) * Matrix.CreateTranslation(0, 40, 0), Vector3.Zero, new Vector3(10, 10, 10));
            Frame a = mesh["a"], b = mesh["b"];
            a.ShapeType = ShapeType.Box;
            b.ShapeType = ShapeType.Sphere;
            var world = new World(new ThreadVariables());
            mesh.CreateGeoms(new SimpleSpace(null), new ThreadVariables());
            mesh.CreateBodies(world);
            Assert.Equal(2, world.bodies.Count);
            // b's world transform is recorded before the merge, so the test can check that merging
            // does not move b's geom.
            Matrix bWorld = b.WorldTransform;

            Frame.Merge(new[] { a, b });

            Assert.Single(world.bodies);
            Assert.Same(a.body, b.body);
            Assert.True(a.bodyOwner);
            Assert.False(b.bodyOwner);
            Assert.Same(a.body, b.geoms[0].Body);
            AssertNear(bWorld, (Matrix)b.geoms[0].Transform);

            // b rides rigidly on a's body
            Matrix move = Matrix.CreateRotationZ(0.9f) * Matrix.CreateTranslation(300, 0, 0);
            // Only a's body is moved; b's geom and PhysicsTransform must follow by the same
            // motion.
            a.body.Transform = (Matrix)a.body.Transform * move;
            AssertNear(bWorld * move, (Matrix)b.geoms[0].Transform);
            AssertNear(bWorld * move, b.PhysicsTransform);
        }

        [Fact]
        public void DestroyingAReferenceMeshDestroysEachOfItsInstances()
        {
            Mesh reference = CreateMesh(Matrix.Identity, Matrix.Identity, Vector3.Zero, new Vector3(10, 10, 10));
            reference.tf = new GalteZo.GalteZo();
            for (int i = 0; i < 3; i++)
            {
                // Each instance is an uninitialized Mesh that gets only the shared tf, an empty
                // instances list, and a back-link to the reference.
                var instance = (Mesh)RuntimeHelpers.GetUninitializedObject(typeof(Mesh));
                instance.tf = reference.tf;
                instance.instances = new List<Mesh>();
                instance.referenceMesh = reference;
                reference.instances.Add(instance);
            }

            reference.Destroy();

            Assert.Empty(reference.instances);
        }

        [Fact]
        public void AnAnimationOfOnePoseKeepsTheBindPoseOfTheBonesItLeaves()
        {
            // Bone a rests at z = 100 and bone b sits 40 above it.
            Mesh mesh = CreateMesh(Matrix.CreateTranslation(0, 0, 100), Matrix.CreateTranslation(0, 40, 0), Vector3.Zero, new Vector3(10, 10, 10));
            mesh.animations = new Dictionary<int, Animation>();
            Matrix raised = Matrix.CreateTranslation(0, 0, 120);
            var keyframes = new List<Keyframe> { new Keyframe(0, System.TimeSpan.Zero, raised) };

            // The animation keys only bone a, with a single keyframe at time zero, over a
            // one-second length.
            mesh.AddAnimation(new Animation(new List<BoneAnimation> { new BoneAnimation("a", keyframes) }, System.TimeSpan.FromSeconds(1)) { trick = false }, 0);

            Keyframe[] pose = Assert.Single(mesh.GetAnimation(0).poses);
            // Bone b has no keyframes, so its entry in the only pose keeps its bind local
            // transform, translation (0, 40, 0).
            AssertNear(Matrix.CreateTranslation(0, 40, 0), pose[2].transform);
        }
    }
}
