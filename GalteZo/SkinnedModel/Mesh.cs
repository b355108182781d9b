/*
 * Wraps a loaded XNA Model and its ModelInfo skinning data as a scene object that can be posed,
 * animated, given physics shapes and drawn. A mesh created without a reference mesh loads the
 * model itself and owns the bone, world and skin matrices and the animation table. A mesh created
 * with one shares that mesh's model, registers in its instance list and adds only its own
 * placement matrix. World and skin matrices are double buffered in two State slots: updates write
 * the slot at currentState ^ 1 and flipping currentState publishes it, while drawing reads the
 * slot at currentState. Animation sampling fills boneTransforms, UpdateWorldTransforms composes
 * them down the skeleton, UpdateSkinTransforms applies the inverse bind pose, and per-bone physics
 * and debug shapes are delegated to Frame objects from startBone onward.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using GalteZo;

using Ode;
#endregion

namespace GalteZo.SkinnedModel
{
    #region Type Declarations
    /// <summary>
    /// Two fields describe a mesh's role: referenceMesh being null means this object loaded the
    /// model and owns the matrix buffers, and isInstance, set only by Instantiate, makes
    /// numInstances and getInstance treat the object as its own single instance.
    /// </summary>
    public class Mesh : Movable
#endregion
    {
        #region Constructor
        /// <summary>
        /// Public entry point for meshes with no physics scene; the physics scene field stays null.
        /// </summary>
        public Mesh(GalteZo tf, string name, Mesh referenceMesh)
        {
            Init(tf, null, name, referenceMesh);
        }

        internal Mesh(GalteZo tf, PhysicsScene ps, string name, Mesh referenceMesh)
        {
            Init(tf, ps, name, referenceMesh);
        }

        /// <summary>
        /// Shared by both constructors; when referenceMesh is non-null nothing is loaded or
        /// allocated and the mesh reads its matrices through the reference.
        /// </summary>
        internal void Init(GalteZo tf, PhysicsScene ps, string name, Mesh referenceMesh)
        {
            this.tf = tf;
            this.ps = ps;
            this.name = name;
            // Keeps only the last path segment of the asset name, so "Models/Bike" gives "Bike".
            this.shortName = Path.GetFileName(name);
            this.referenceMesh = referenceMesh;

            if (referenceMesh == null)
            {
                model = tf.SafeLoad<Model>(name);
                // Look up our custom skinning information.
                modelInfo = model.Tag as ModelInfo;

                // boneTransforms and all four per-slot arrays share the bind pose length, so an
                // index i means the same bone in each of them.
                boneTransforms = new Matrix[modelInfo.bindPose.Count];
                states[0].worldTransforms = new Matrix[modelInfo.bindPose.Count];
                states[1].worldTransforms = new Matrix[modelInfo.bindPose.Count];
                states[0].skinTransforms = new Matrix[modelInfo.bindPose.Count];
                states[1].skinTransforms = new Matrix[modelInfo.bindPose.Count];

                // Starting local transforms equal the bind pose, which is also what
                // UpdateBoneTransforms falls back to when no animation is active.
                modelInfo.bindPose.CopyTo(boneTransforms, 0);
                // Runs the Transform setter while frames is still null, so it takes the branch
                // that writes the root and computes world transforms in both state slots.
                this.Transform = Matrix.Identity;

                // Only meshes that load their own model get an animation table; meshes built on a
                // reference leave it null.
                animations = new Dictionary<int, Animation>();

                tf.AddMesh(this);
            }
            else
            {
                // The reference's Model and ModelInfo objects are shared, not copied, so effect
                // parameters, cull mode and collision settings changed here affect every mesh
                // built on them.
                model = referenceMesh.model;
                modelInfo = referenceMesh.modelInfo;

                // Registration in the reference's list is what makes this mesh appear in its
                // numInstances, hardware instancing buffer and Destroy loop.
                referenceMesh.AddMesh(this);
            }
        }
#endregion
        #region Per-Instance Constructor
        /// <summary>
        /// Builds one Frame per frameInfo entry into an array sized by the bind pose, then marks
        /// the object as an instance so numInstances returns 1 and getInstance returns this for any
        /// index.
        /// </summary>
        internal void Instantiate()
        {
            frames = new Frame[modelInfo.bindPose.Count];
            for (int i = 0; i < modelInfo.frameInfo.Count; i++)
            {
                frames[i] = new Frame(this, i);
            }
            isInstance = true;
        }
#endregion
        #region Destruction
        /// <summary>
        /// Only frames from startBone to the end are touched; frames below startBone keep their
        /// physics objects. Needs frames, so Instantiate must have run.
        /// </summary>
        public void DestroyPhysics()
        {
            for (int i = modelInfo.frameInfo.Count, j = this.startBone; j < i; j++)
            {
                Frame frame = frames[j];
                frame.DestroyPhysics();
            }
        }

        /// <summary>
        /// Same range as DestroyPhysics, releasing the drawable shapes instead of the physics
        /// objects.
        /// </summary>
        public void DestroyShapes()
        {
            for (int i = modelInfo.frameInfo.Count, j = this.startBone; j < i; j++)
            {
                Frame frame = frames[j];
                frame.DestroyShape();
            }
        }

        /// <summary>
        /// Tears down this mesh's frames, then every instance built on it, then unregisters itself
        /// from whichever owner it was registered with in Init.
        /// </summary>
        public void Destroy()
        {
            if (frames != null)
            {
                DestroyPhysics();
                // Clearing frames makes a second Destroy call skip the frame teardown.
                frames = null;
            }

            // Walks backwards because each instance's Destroy calls RemoveMesh on this mesh, which
            // removes it from this same list; counting down keeps the remaining indices valid.
            for (int i = this.instances.Count - 1; i >= 0; --i)
                instances[i].Destroy();

            if (this.referenceMesh == null)
                tf.RemoveMesh(this);
            else
                this.referenceMesh.RemoveMesh(this);
        }
#endregion
        #region Hierarchy Access
        /// <summary>
        /// Name lookup goes through the shared boneMap; an unknown name returns null instead of
        /// throwing.
        /// </summary>
        internal Frame this[string frameName]
        {
            get
            {
                int i;
                bool success = modelInfo.boneMap.TryGetValue(frameName, out i);
                if (success)
                    return frames[i];
                else
                    return null;
            }
        }

        /// <summary>
        /// Direct array access; an index outside the frames array throws.
        /// </summary>
        internal Frame this[int frameIndex]
        {
            get
            {
                return frames[frameIndex];
            }
        }
        #endregion
        #region Transformation
        /// <summary>
        /// While rendering is disabled this returns without flipping, so the visible slot stays
        /// frozen. The loop starts after startBone because the root's world matrix is the one
        /// written through Transform, not by a frame.
        /// </summary>
        public void UpdateState()
        {
            if (!IsRenderEnabled)
                return;
            for (int i = modelInfo.frameInfo.Count, j = this.startBone + 1; j < i; j++)
            {
                Frame frame = frames[j];
                frame.UpdateState();
            }
            // Skin matrices are built into the back slot before the flip so drawing never sees a
            // half-written palette.
            UpdateSkinTransforms();
            // Publishes the back slot: the next Draw reads what was just computed, and the old
            // front slot becomes the next write target.
            currentState ^= 1;
        }

        /// <summary>
        /// Same frame range as UpdateState but calls Frame.Update and leaves currentState alone.
        /// </summary>
        public void UpdateFrames()
        {
            for (int i = modelInfo.frameInfo.Count, j = this.startBone + 1; j < i; j++)
            {
                Frame frame = frames[j];
                frame.Update();
            }
        }

        /// <summary>
        /// Composes back-slot world matrices top-down. Because the loop runs in ascending index
        /// order and reads worldTransforms[parentBone] from this same pass, a parent must sit at a
        /// lower index than its child to contribute its new value. The root at startBone is not
        /// recomputed and keeps whatever Transform wrote; bones below startBone are left unchanged.
        /// </summary>
        public void UpdateWorldTransforms()
        {
            Matrix[] worldTransforms = states[currentState ^ 1].worldTransforms;

            for (int i = this.startBone + 1; i < worldTransforms.Length; i++)
            {
                int parentBone = modelInfo.skeletonHierarchy[i];

                //NOTE the order of the multiplication here differs from usual
                // because we're using row-major (transposed) matrices.
                worldTransforms[i] = boneTransforms[i] * worldTransforms[parentBone];
            }
        }

        /// <summary>
        /// Returns early for unskinned models, which draw with per-mesh World matrices instead of a
        /// bone palette. Covers every bone, including those below startBone.
        /// </summary>
        public void UpdateSkinTransforms()
        {
            if (!this.modelInfo.skinning)
                return;

            Matrix[] worldTransforms = states[currentState ^ 1].worldTransforms;
            Matrix[] skinTransforms = states[currentState ^ 1].skinTransforms;
            for (int bone = 0; bone < skinTransforms.Length; bone++)
            {
                // Bones in animation are relative to the root bone.
                // That means their transforms must also be relative
                // to the root bone.  Vertex positions are absolute ones,
                // though.  To fix this, we need to multiply
                // (move) the bones back to the frame of reference of
                // the vertex positions.
                //NOTE the order of the multiplication here differs from usual
                // because we're using row-major (transposed) matrices.
                skinTransforms[bone] = modelInfo.inverseBindPose[bone] * worldTransforms[bone];
            }
        }

        /// <summary>
        /// Returns the newest computed value from the back slot, which Draw will not show until the
        /// next flip. For a mesh built on a reference, the slot is picked by this object's own
        /// currentState, and instanceTransform is applied after the reference's bone matrix because
        /// of the row-vector order.
        /// </summary>
        public Matrix GetWorldTransform(int index)
        {
            if (this.referenceMesh == null)
                return states[currentState ^ 1].worldTransforms[index];
            else
                return referenceMesh.states[currentState ^ 1].worldTransforms[index] * instanceTransform;
        }

        /// <summary>
        /// Same as GetWorldTransform but reads the front slot, which is the one Draw uses.
        /// </summary>
        public Matrix GetDrawTransform(int index)
        {
            if (this.referenceMesh == null)
                return states[currentState].worldTransforms[index];
            else
                return referenceMesh.states[currentState].worldTransforms[index] * instanceTransform;
        }

        /// <summary>
        /// Writes the back slot only, so the value becomes visible to Draw after the next flip.
        /// </summary>
        public void SetWorldTransform(int index, Matrix value)
        {
            states[currentState ^ 1].worldTransforms[index] = value;
        }

        /// <summary>
        /// For a mesh that loaded its model this is the root bone's back-slot world matrix; for one
        /// built on a reference it is the placement applied on top of the reference's pose.
        /// </summary>
        public override Matrix Transform
        {
            get
            {
                if (this.referenceMesh == null)
                    return states[currentState ^ 1].worldTransforms[this.startBone];
                else
                    return this.instanceTransform;
            }
            set
            {
                if (this.referenceMesh == null)
                {
                    // Writing the root into both slots makes the placement correct whichever slot
                    // is current when the rest is recomputed.
                    states[0].worldTransforms[this.startBone] = value;
                    states[1].worldTransforms[this.startBone] = value;
                    UpdateWorldTransforms();

                    if (frames != null)
                    {
                        UpdateFrames();
                        // Each UpdateState builds skin matrices into the then-back slot and flips,
                        // so two calls refresh both slots and leave currentState where it started.
                        // Both calls return early while rendering is disabled.
                        UpdateState();
                        UpdateState();
                    }
                    else
                    {
                        // Without frames the world matrices are computed for the other slot by
                        // flipping, recomputing and flipping back, which leaves currentState
                        // unchanged.
                        currentState ^= 1;
                        UpdateWorldTransforms();
                        currentState ^= 1;
                    }
                }
                else
                {
                    this.instanceTransform = value;
                    // Only the frames are refreshed; the shared reference pose is not recomputed,
                    // since drawing multiplies instanceTransform in at read time.
                    UpdateFrames();
                }
            }
        }

        public override Movable Duplicate()
        {
            // Builds a new mesh on the same reference through tf.DirtBike and places it at the
            // index right after this mesh's own index there.
            return tf.DirtBike.AddMesh(this.referenceMesh, tf.DirtBike.GetMeshIndex(this) + 1);
        }

        /// <summary>
        /// Sets the value on every frame from index 0, including frames below startBone.
        /// </summary>
        public float Density
        {
            set
            {
                for (int i = 0; i < modelInfo.frameInfo.Count; i++)
                {
                    frames[i].Density = value;
                }
            }
        }

        /// <summary>
        /// Flattens each frame's per-part collision array in frame order, skipping frames that have
        /// none. Example: frames with arrays of length 2, none and 3 give a 5-entry result;
        /// SetCollisionEnabled reads the same layout.
        /// </summary>
        public bool[] GetCollisionEnabled()
        {
            List<bool> collisionEnabled = new List<bool>();
            for (int i = modelInfo.frameInfo.Count, j = 0; j < i; j++)
            {
                if (modelInfo.frameInfo[j].meshPartCollisionEnabled != null)
                    collisionEnabled.AddRange(modelInfo.frameInfo[j].meshPartCollisionEnabled);
            }
            return collisionEnabled.ToArray();
        }

        /// <summary>
        /// Consumes the flat array in the order GetCollisionEnabled produces. If it runs short,
        /// remaining parts are set to true; extra entries are ignored. Example: 3 values for frames
        /// with 2 and 3 parts give the first frame values 0 and 1, the second frame value 2 then
        /// true and true. The arrays live in the shared ModelInfo, so every mesh on this model sees
        /// the change.
        /// </summary>
        public void SetCollisionEnabled(bool[] collisionEnabled)
        {
            int i = modelInfo.frameInfo.Count;
            int j = 0;
            for (int k = 0; k < i; k++)
            {
                FrameInfo info = modelInfo.frameInfo[k];
                if (info.meshPartCollisionEnabled != null)
                {
                    for (int l = 0; l < info.meshPartCollisionEnabled.Length; l++)
                    {
                        if (j < collisionEnabled.Length)
                        {
                            info.meshPartCollisionEnabled[l] = collisionEnabled[j];
                            j++;
                        }
                        else
                        {
                            info.meshPartCollisionEnabled[l] = true;
                        }
                    }
                    // The frame's derived index data is rebuilt only for frames that carry a
                    // collision array.
                    info.RecomputeIndices();
                }
            }

            // Each instance's physics objects and shapes are torn down and rebuilt so they reflect
            // the new per-part settings; collision enabling follows this mesh's Collision flag.
            foreach (Mesh instance in this.instances)
            {
                instance.DestroyPhysics();
                instance.DestroyShapes();
                ((RaceScene)tf.Scene).CreateGeoms(instance);
                instance.CreateShapes(Color.White);
                instance.CreateSelectionShapes();
                instance.EnableCollision(this.IsFlagSet(Flags.Collision));
                // Self-assignment runs the Transform setter so the freshly built frames pick up
                // the current placement.
                instance.Transform = instance.Transform;
            }
        }

        /// <summary>
        /// Creates drawable shapes for frames from startBone up, all in the same colour.
        /// </summary>
        internal void CreateShapes(Color color)
        {
            for (int i = modelInfo.frameInfo.Count, j = this.startBone; j < i; j++)
            {
                Frame frame = frames[j];
                frame.CreateShape(color);
            }
        }

        internal void CreateSelectionShapes()
        {
            for (int i = modelInfo.frameInfo.Count, j = this.startBone; j < i; j++)
            {
                Frame frame = frames[j];
                frame.CreateSelectionShape();
            }
        }

        /// <summary>
        /// Frame geoms are created in the given space for the same frame range as the other Create
        /// methods.
        /// </summary>
        internal void CreateGeoms(Space space, ThreadVariables threadVariables)
        {
            for (int i = modelInfo.frameInfo.Count, j = this.startBone; j < i; j++)
            {
                Frame frame = frames[j];
                frame.CreateGeom(space, threadVariables);
            }
        }

        internal void CreateSelectionGeoms(Space space, ThreadVariables threadVariables)
        {
            for (int i = modelInfo.frameInfo.Count, j = this.startBone; j < i; j++)
            {
                Frame frame = frames[j];
                frame.CreateSelectionGeom(space, threadVariables);
            }
        }

        internal void CreateBodies(World world)
        {
            for (int i = modelInfo.frameInfo.Count, j = this.startBone; j < i; j++)
            {
                Frame frame = frames[j];
                frame.CreateBody(world);
            }
        }

        /// <summary>
        /// Toggles every geom of frames from startBone onward; frames whose geom list is null are
        /// skipped.
        /// </summary>
        public void EnableCollision(bool enabled)
        {
            for (int i = modelInfo.frameInfo.Count, j = this.startBone; j < i; j++)
            {
                Frame frame = frames[j];
                if (frame.geoms != null)
                {
                    for (int k = 0; k < frame.geoms.Count; k++)
                    {
                        frame.geoms[k].IsEnabled = enabled;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the numeric shape type into the shared frameInfo for every frame, so all meshes
        /// on this model see it.
        /// </summary>
        public void SetShapesType(ShapeType shapeType)
        {
            for (int i = modelInfo.frameInfo.Count, j = 0; j < i; j++)
            {
                modelInfo.frameInfo[j].shapeType = (int)shapeType;
            }
        }

        #endregion
        #region Iteration
        public delegate void frameCallBack(Frame frame, object data);
        /// <summary>
        /// Unlike the shape and physics loops this covers every frame from index 0, passing data
        /// through unchanged to each call.
        /// </summary>
        internal void ForAllFrames(Action<Frame, object> callBack, object data)
        {
            for (int i = modelInfo.frameInfo.Count, j = 0; j < i; j++)
            {
                Frame frame = frames[j];
                callBack.Invoke(frame, data);
            }
        }
#endregion
        #region Flags
        /// <summary>
        /// Bit masks meant to be combined with |. The last three are aliases: Physics is the same
        /// bit as Dynamic, CastShadows the same as RenderDynamicShadow, and ReceiveShadows both
        /// receive bits together.
        /// </summary>
        public enum Flags
        {
            Render = 1,
            Highlight = 1 << 1,
            NoZTest = 1 << 3,
            NoZWrite = 1 << 4,
            StickToCamera = 1 << 5,
            Collision = 1 << 6,
            Dynamic = 1 << 7,

            ShadowRendered = 1 << 9,
            DoubleSided = 1 << 12,
            RenderStaticShadow = 1 << 13,
            RenderDynamicShadow = 1 << 14,
            ReceiveDynamicShadow = 1 << 15,
            ReceiveStaticShadow = 1 << 16,
            /// <summary>
            /// Listed out of order, but bits 2 and 8 do not overlap any other member.
            /// </summary>
            AxisAligned = 1 << 2,
            Skinned = 1 << 8,
            Physics = Dynamic,      // a mesh moved by physics is drawn where its bodies are (GalteZo.UpdateStates)
            CastShadows = RenderDynamicShadow,
            /// <summary>
            /// Because IsFlagSet tests for any overlap, IsFlagSet(ReceiveShadows) is true when
            /// either receive bit alone is set.
            /// </summary>
            ReceiveShadows = ReceiveDynamicShadow | ReceiveStaticShadow,
        };

        /// <summary>
        /// Adds bits without clearing any already set.
        /// </summary>
        public void SetFlags(Flags flags)
        {
            this.flags |= flags;
        }

        /// <summary>
        /// Clears only the given bits.
        /// </summary>
        public void UnsetFlags(Flags flags)
        {
            this.flags &= ~flags;
        }

        /// <summary>
        /// True when any of the given bits is set, not all of them. Example: IsFlagSet(NoZTest |
        /// NoZWrite) is true with only NoZTest set, which is why Draw tests the two separately.
        /// </summary>
        public bool IsFlagSet(Flags flags)
        {
            return ((this.flags & flags) != 0);
        }

        /// <summary>
        /// Replaces the whole set at once, unlike SetFlags and UnsetFlags.
        /// </summary>
        public Flags Flags_
        {
            get { return this.flags; }
            set { this.flags = value; }
        }

        /// <summary>
        /// Setting a new value makes tf re-sort its meshes; a value below 1 also turns culling off
        /// through CullMode.
        /// </summary>
        internal float Priority
        {
            get
            {
                return this.priority;
            }
            set
            {
                this.priority = value;
                tf.SortMeshes();
            }
        }
#endregion
        #region ToString
        /// <summary>
        /// Formats with the invariant culture so the output does not depend on the machine's
        /// locale.
        /// </summary>
        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", this.Name);
        }
#endregion
        #region Rendering
        /// <summary>
        /// Each value picks a technique family; SetTechnique appends a suffix for skinned or
        /// instanced drawing.
        /// </summary>
        internal enum MeshTechnique
        {
            Basic,
            Depth,
            NoLighting,
            GateOnMap,
        };

        /// <summary>
        /// Skinned models always get the "_Skinned" technique. Otherwise the plain technique is
        /// used for an instance object or when instancing is not allowed, and "_HardwareInstancing"
        /// only for a reference mesh with instancing allowed. Example: Depth on an unskinned
        /// reference with allowInstancing true selects "Depth_HardwareInstancing". Draw passes true
        /// only on its instancing path.
        /// </summary>
        internal void SetTechnique(Effect effect, MeshTechnique technique, bool allowInstancing)
        {
            if (this.modelInfo.skinning)
            {
                switch(technique)
                {
                    case MeshTechnique.Basic:
                        effect.CurrentTechnique = effect.Techniques["Basic_Skinned"];
                        break;
                    case MeshTechnique.Depth:
                        effect.CurrentTechnique = effect.Techniques["Depth_Skinned"];
                        break;
                    case MeshTechnique.NoLighting:
                        effect.CurrentTechnique = effect.Techniques["NoLighting_Skinned"];
                        break;
                    case MeshTechnique.GateOnMap:
                        effect.CurrentTechnique = effect.Techniques["GateOnMap_Skinned"];
                        break;
                }
            }
            else if (!this.IsReference || !allowInstancing)
            {
                switch(technique)
                {
                    case MeshTechnique.Basic:
                        effect.CurrentTechnique = effect.Techniques["Basic"];
                        break;
                    case MeshTechnique.Depth:
                        effect.CurrentTechnique = effect.Techniques["Depth"];
                        break;
                    case MeshTechnique.NoLighting:
                        effect.CurrentTechnique = effect.Techniques["NoLighting"];
                        break;
                    case MeshTechnique.GateOnMap:
                        effect.CurrentTechnique = effect.Techniques["GateOnMap"];
                        break;
                }
            }
            else
            {
                switch (technique)
                {
                    case MeshTechnique.Basic:
                        effect.CurrentTechnique = effect.Techniques["Basic_HardwareInstancing"];
                        break;
                    case MeshTechnique.Depth:
                        effect.CurrentTechnique = effect.Techniques["Depth_HardwareInstancing"];
                        break;
                    case MeshTechnique.NoLighting:
                        effect.CurrentTechnique = effect.Techniques["NoLighting_HardwareInstancing"];
                        break;
                    case MeshTechnique.GateOnMap:
                        effect.CurrentTechnique = effect.Techniques["GateOnMap_HardwareInstancing"];
                        break;
                }
            }
        }

        /// <summary>
        /// Works on the effects of the shared model, so the receive-shadow switches reflect the
        /// flags of whichever mesh on that model called this last.
        /// </summary>
        public void SetupLighting()
        {
            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (Effect currentEffect in mesh.Effects)
                {
                    tf.SetupLighting(currentEffect);
                    currentEffect.Parameters["ReceiveDynamicShadow"].SetValue(this.IsFlagSet(Flags.ReceiveDynamicShadow));
                    currentEffect.Parameters["ReceiveStaticShadow"].SetValue(this.IsFlagSet(Flags.ReceiveStaticShadow));
                }
            }
        }

        internal void SetupViewProjection(Matrix view, Matrix projection)
        {
            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (Effect currentEffect in mesh.Effects)
                {
                    // Row-vector order: view is applied to a point first, then projection.
                    currentEffect.Parameters["ViewProjection"].SetValue(Matrix.Multiply(view, projection));
                }
            }
        }

        /// <summary>
        /// The counter restarts for each ModelMesh, so textures[t] goes to the t-th effect of every
        /// mesh, and the array needs as many entries as the mesh with the most effects.
        /// </summary>
        internal void SetTextures(Texture2D[] textures)
        {
            foreach (ModelMesh mesh in model.Meshes)
            {
                int t = 0;
                foreach (Effect currentEffect in mesh.Effects)
                {
                    currentEffect.Parameters["Texture"].SetValue(textures[t]);
                    t++;
                }
            }
        }

        /// <summary>
        /// A priority below 1 or the DoubleSided flag disables culling so both faces draw;
        /// otherwise the model's stored mode is used. Example: priority 0.5 gives CullMode.None
        /// whatever the stored mode is. The setter writes the shared ModelInfo.
        /// </summary>
        public CullMode CullMode
        {
            get
            {
                if (this.priority < 1.0f || this.IsFlagSet(Flags.DoubleSided))
                    return CullMode.None;
                else
                    return modelInfo.cullMode;
            }
            set
            {
                modelInfo.cullMode = value;
            }
        }

        /// <summary>
        /// Returns early when the model is not marked to receive shadows; the Dynamic flag chooses
        /// the dynamic or static shadow map.
        /// </summary>
        public void SetupShadowMap0()
        {
            if (!modelInfo.receiveShadows)
                return;

            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (Effect currentEffect in mesh.Effects)
                {
                    tf.SetupShadowMap0(currentEffect, this.IsFlagSet(Flags.Dynamic) ? ShadowMapEnum.SM_DYNAMIC : ShadowMapEnum.SM_STATIC, false);
                }
            }
        }

        public void SetupShadowMap1()
        {
            if (!modelInfo.receiveShadows)
                return;

            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (Effect currentEffect in mesh.Effects)
                {
                    tf.SetupShadowMap1(currentEffect, this.IsFlagSet(Flags.Dynamic) ? ShadowMapEnum.SM_DYNAMIC : ShadowMapEnum.SM_STATIC, false);
                }
            }
        }

#endregion
        #region Instancing
        /// <summary>
        /// Lets draw loops handle both roles alike: an instance object reports 1 and stands for
        /// itself, a reference reports how many meshes have registered on it.
        /// </summary>
        internal int numInstances
        {
            get
            {
                if (this.isInstance)
                    return 1;
                else
                    return instances.Count;
            }
        }

        /// <summary>
        /// For an instance object the index is ignored and this object is returned.
        /// </summary>
        internal Mesh getInstance(int index)
        {
            if (this.isInstance)
                return this;
            else
                return instances[index];
        }

        internal void AddMesh(Mesh mesh)
        {
            instances.Add(mesh);
        }

        /// <summary>
        /// Besides dropping the mesh from the instance list, removes it from tf.DirtBike when that
        /// object exists.
        /// </summary>
        internal void RemoveMesh(Mesh mesh)
        {
            instances.Remove(mesh);
            if (tf.DirtBike != null)
            {
                tf.DirtBike.RemoveMesh(mesh);
            }
        }

        /// <summary>
        /// Returns the live list rather than a copy, so callers see later additions and removals.
        /// </summary>
        public List<Mesh> Instances
        {
            get
            {
                return instances;
            }
        }

        /// <summary>
        /// Turning rendering on runs UpdateState right away, because UpdateState returned early
        /// while disabled and the front slot would otherwise show the pose from before.
        /// </summary>
        internal bool IsRenderEnabled
        {
            get
            {
                return isRenderEnabled;
            }

            set
            {
                this.isRenderEnabled = value;
                if (this.isRenderEnabled)
                    this.UpdateState();
            }
        }

        /// <summary>
        /// Four Vector4 elements at 16-byte steps make 64 bytes, the size of one Matrix, so each
        /// instance's matrix reaches the shader as four rows in BlendWeight usages 0 to 3.
        /// </summary>
        private static VertexDeclaration instanceVertexDeclaration = new VertexDeclaration(
            new VertexElement( 0, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 0),
            new VertexElement(16, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 1),
            new VertexElement(32, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 2),
            new VertexElement(48, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 3));

        /// <summary>
        /// Does nothing with no instances. The staging array is resized to the instance count, so
        /// it can shrink, while the GPU buffer is replaced only when it is too small. Example:
        /// going from 10 instances to 6 keeps the 10-slot buffer and uploads 6 matrices; drawing
        /// uses instances.Count, so the extra slots are not read.
        /// </summary>
        internal void SetInstanceTransforms()
        {
            if (numInstances == 0)
                return;

            Array.Resize(ref instanceTransforms, instances.Count);

            for (int i = 0; i < instances.Count; i++)
                instanceTransforms[i] = instances[i].Transform;

            if (instanceVertexBuffer == null || instanceTransforms.Length > instanceVertexBuffer.VertexCount)
            {
                if (instanceVertexBuffer != null)
                    instanceVertexBuffer.Dispose();

                instanceVertexBuffer = new DynamicVertexBuffer(tf.GraphicsDevice, instanceVertexDeclaration, instanceTransforms.Length, BufferUsage.WriteOnly);
            }
            // Discard hands the driver a fresh region, so the upload does not wait for draws still
            // reading the old data.
            instanceVertexBuffer.SetData(instanceTransforms, 0, instanceTransforms.Length, SetDataOptions.Discard);
        }

        /// <summary>
        /// Sets the texture on every part's effect of the shared model, so all meshes on this model
        /// draw with it.
        /// </summary>
        internal Texture2D ReplacementTexture
        {
            set
            {
                ModelMeshCollection modelMeshes = model.Meshes;
                for (int i = modelMeshes.Count, j = 0; j < i; j++)
                {
                    ModelMesh mesh = modelMeshes[j];
                    for (int k = 0; k < mesh.MeshParts.Count; k++)
                    {
                        ModelMeshPart part = mesh.MeshParts[k];
                        part.Effect.Parameters["Texture"].SetValue(value);
                    }
                }
            }
        }
#endregion
        #region Frame Access
        internal enum DebugRender { None, Shapes, Bones, Hierarchy, Selection, Num };
        /// <summary>
        /// Picks one of three normal draw paths, skinned, per-instance or hardware instancing, or
        /// one of the debug views; all normal paths read the front state slot.
        /// </summary>
        internal void Draw(DebugRender debug, MeshTechnique technique)
        {
            // An instance object whose own render switch is off draws nothing; a reference mesh
            // always continues, and its instances are checked by other paths.
            if (!this.IsReference && !getInstance(0).IsRenderEnabled)
                return;

            // The TF.Sky depth state is used only when both NoZWrite and NoZTest are set; either
            // flag alone falls back to the default state.
            if (this.IsFlagSet(Flags.NoZWrite) && this.IsFlagSet(Flags.NoZTest))
                tf.GraphicsDevice.DepthStencilState = TF.Sky;
            else
                tf.GraphicsDevice.DepthStencilState = DepthStencilState.Default;

            // Overwrites the translation of every front-slot world matrix with the camera position
            // and keeps the rotation; the change stays in the stored state until those matrices
            // are next written.
            if (this.IsFlagSet(Flags.StickToCamera))
            {
                for (int i = 0; i < states[currentState].worldTransforms.Length; i++)
                    states[currentState].worldTransforms[i].Translation = tf.Camera.Transform.Translation;
            }

            switch (debug)
            {
                case DebugRender.None:
                    tf.GraphicsDevice.RasterizerState = TF.GetRasterizerState(this.CullMode);

                    // Draws this mesh's own pose once per part; the skinned path does not loop
                    // over instances.
                    if (modelInfo.skinning == true)
                    {
                        Profiler.Start(0, "Draw Mesh Skinned");

                        // Render the skinned mesh. 
                        foreach (ModelMesh mesh in model.Meshes)
                        {
                            foreach (ModelMeshPart part in mesh.MeshParts)
                            {
                                tf.GraphicsDevice.SetVertexBuffer(part.VertexBuffer);
                                tf.GraphicsDevice.Indices = part.IndexBuffer;

                                Effect currentEffect = part.Effect;
                                SetTechnique(currentEffect, technique, false);
                                // The whole front-slot palette goes to the shader, which indexes
                                // it by each vertex's bone indices.
                                currentEffect.Parameters["Bones"].SetValue(states[currentState].skinTransforms);

                                foreach (EffectPass pass in currentEffect.CurrentTechnique.Passes)
                                {
                                    pass.Apply();

                                    tf.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, part.VertexOffset, 0, part.NumVertices, part.StartIndex, part.PrimitiveCount);
                                }
                            }
                        }
                        Profiler.Stop(0, "Draw Mesh Skinned");
                    }
                    else if (!this.IsReference)
                    {
                        Profiler.Start(0, "Draw Mesh Skeleton");

                        foreach (ModelMesh mesh in model.Meshes)
                        {
                            foreach (ModelMeshPart part in mesh.MeshParts)
                            {
                                // Parts with no triangles are skipped before any buffer is bound.
                                if (part.PrimitiveCount > 0)
                                {
                                    tf.GraphicsDevice.SetVertexBuffer(part.VertexBuffer);
                                    tf.GraphicsDevice.Indices = part.IndexBuffer;

                                    for (int i = 0; i < numInstances; i++)
                                    {
                                        Effect currentEffect = part.Effect;
                                        SetTechnique(currentEffect, technique, false);
                                        // The ModelMesh Tag holds, as an int, the bone index whose
                                        // matrix positions that mesh.
                                        currentEffect.Parameters["World"].SetValue(getInstance(i).GetDrawTransform((int)mesh.Tag));
                                        foreach (EffectPass pass in currentEffect.CurrentTechnique.Passes)
                                        {
                                            pass.Apply();

                                            tf.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, part.VertexOffset, 0, part.NumVertices, part.StartIndex, part.PrimitiveCount);
                                        }
                                    }
                                }
                            }
                        }
                        Profiler.Stop(0, "Draw Mesh Skeleton");
                    }
                    else
                    {
                        // A reference mesh with no registered instances draws nothing on this
                        // path.
                        if (numInstances == 0)
                            return;

                        Profiler.Start(0, "Draw Mesh Instancing");

                        // The instance buffer is refreshed on every draw only when
                        // tf.RunningInTrackEditor is set; otherwise it holds what the last
                        // SetInstanceTransforms call uploaded.
                        if (tf.RunningInTrackEditor)
                            SetInstanceTransforms();

                        tf.GraphicsDevice.RasterizerState = TF.GetRasterizerState(this.CullMode);

                        ModelMeshCollection modelMeshes = model.Meshes;
                        int numModelMeshes = modelMeshes.Count;

                        // The first drawn part uses the instance buffer as it is; every later part
                        // re-uploads the same matrices before binding.
                        bool instanceVertexBufferNeedsUpdate = false;

                        for (int i = 0; i < numModelMeshes; i++)
                        {
                            ModelMesh mesh = modelMeshes[i];

                            for (int j = 0; j < mesh.MeshParts.Count; j++)
                            {
                                ModelMeshPart part = mesh.MeshParts[j];

                                if (part.PrimitiveCount > 0)
                                {
                                    if (instanceVertexBufferNeedsUpdate)
                                    {
                                        // Binding only the part's own buffer first takes
                                        // instanceVertexBuffer off the device before SetData
                                        // rewrites it.
                                        tf.GraphicsDevice.SetVertexBuffer(part.VertexBuffer);
                                        instanceVertexBuffer.SetData(instanceTransforms, 0, instanceTransforms.Length, SetDataOptions.Discard);
                                    }

                                    // Stream 0 is the part's geometry stepped per vertex, with the
                                    // part's vertex offset applied here so the draw call passes 0;
                                    // stream 1 steps once per instance to feed one matrix per
                                    // copy.
                                    vertexBufferBindings[0] = new VertexBufferBinding(part.VertexBuffer, part.VertexOffset, 0);
                                    vertexBufferBindings[1] = new VertexBufferBinding(instanceVertexBuffer, 0, 1);
                                    tf.GraphicsDevice.SetVertexBuffers(vertexBufferBindings);

                                    tf.GraphicsDevice.Indices = part.IndexBuffer;

                                    Effect currentEffect = part.Effect;
                                    SetTechnique(currentEffect, technique, true);
                                    // World carries the reference's bone matrix for this
                                    // ModelMesh; each copy's placement comes from stream 1.
                                    currentEffect.Parameters["World"].SetValue(states[currentState].worldTransforms[(int)mesh.Tag]);

                                    foreach (EffectPass pass in currentEffect.CurrentTechnique.Passes)
                                    {
                                        pass.Apply();

                                        // Draws instances.Count copies of the part in one call.
                                        tf.GraphicsDevice.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, part.NumVertices, part.StartIndex, part.PrimitiveCount, instances.Count);
                                    }

                                    instanceVertexBufferNeedsUpdate = true;
                                }
                            }
                        }

                        Profiler.Stop(0, "Draw Mesh Instancing");
                    }
                    // Restores the rasterizer state that TF.GetRasterizerState returns without
                    // arguments after the normal draw paths.
                    tf.GraphicsDevice.RasterizerState = TF.GetRasterizerState();
                    break;
                // Draws the shape of every frame from startBone up, for each instance in turn.
                case DebugRender.Shapes:
                    tf.SetupRenderStates();

                    for (int i = 0; i < numInstances; i++)
                    {
                        for (int j = modelInfo.frameInfo.Count, k = this.startBone; k < j; k++)
                        {
                            Frame frame = getInstance(i).frames[k];
                            frame.Draw();
                        }
                    }
                    break;
                // Draws an axis marker of size 20 at every bone's front-slot transform, including
                // bones below startBone.
                case DebugRender.Bones:
                    for (int i = 0; i < numInstances; i++)
                    {
                        for (int j = 0; j < modelInfo.frameInfo.Count; j++)
                        {
                            tf.immediate.DrawAxis(getInstance(i).GetDrawTransform(j), 20);
                        }
                    }
                    break;
                // Draws a line from each bone to its parent, starting at bone 1 and skipping bones
                // whose parent index is negative. The colour index restarts per instance and
                // wraps, so with 5 colours the 6th line is red again.
                case DebugRender.Hierarchy:
                    for (int i = 0; i < numInstances; i++)
                    {
                        int c = 0;
                        for (int j = 1; j < modelInfo.frameInfo.Count; j++)
                        {
                            int p = modelInfo.skeletonHierarchy[j];
                            if (p >= 0)
                            {
                                tf.immediate.DrawLine(getInstance(i).GetDrawTransform(j).Translation, getInstance(i).GetDrawTransform(p).Translation, ColorTable[c]);
                                c++;
                                c %= ColorTable.Length;
                            }
                        }
                    }
                    break;
                // Only selected instances are highlighted, with additive blending; blending is set
                // back to TF.AlphaBlend afterwards.
                case DebugRender.Selection:
                    tf.SetupRenderStates();

                    tf.GraphicsDevice.BlendState = BlendState.Additive;
                    int frameCount = modelInfo.frameInfo.Count;
                    for (int i = 0; i < numInstances; i++)
                    {
                        if (getInstance(i).selected)
                        {
                            for (int j = this.startBone; j < frameCount; j++)
                            {
                                Frame frame = getInstance(i).frames[j];
                                frame.DrawSelected();
                            }
                        }
                    }

                    tf.GraphicsDevice.BlendState = TF.AlphaBlend;
                    break;
            }
        }
#endregion
        #region Animation
        /// <summary>
        /// Colours cycled through by the Hierarchy debug view.
        /// </summary>
        private Color[] ColorTable = new Color[] { Color.Red, Color.Green, Color.Blue, Color.Black, Color.Violet };

        /// <summary>
        /// Loads the asset as a Model and takes the Animation stored in its Tag, then registers it
        /// under nId through the other overload, which builds its poses if the asset has none.
        /// </summary>
        public Animation AddAnimation(string name, int nId, bool trick)
        {
            Microsoft.Xna.Framework.Graphics.Model anim = tf.SafeLoad<Model>(name);
            Animation a = anim.Tag as Animation;
            a.trick = trick;
            this.AddAnimation(a, nId);

            return a;
        }

        /// <summary>
        /// Returns -1 when the name is not in boneMap, so callers must check before indexing.
        /// </summary>
        public int FindBone(string boneName)
        {
            int id;
            bool success = modelInfo.boneMap.TryGetValue(boneName, out id);
            if (success)
                return id;
            else
                return -1;
        }

        /// <summary>
        /// Reads the placement before changing the root index and writes it back afterwards, so the
        /// mesh keeps its position while world matrices are rebuilt from the new root.
        /// </summary>
        public int StartBone
        {
            set
            {
                Matrix t = this.Transform;
                this.startBone = value;
                this.Transform = t;
            }
        }

        /// <summary>
        /// Rebuilds the rotation rows as an orthonormal basis that keeps y's direction: z becomes x
        /// cross y, then x becomes y cross z, and all three are normalized. The translation row and
        /// fourth column are untouched. Example: x = (1, 0.1, 0) and y = (0, 1, 0) give z = (0, 0,
        /// 1) and then x = (1, 0, 0), removing the skew. The incoming z row is never read.
        /// </summary>
        public void OrthoNormalize(ref Matrix m)
        {
            Vector3 xAxis = new Vector3(m.M11, m.M12, m.M13);
            Vector3 yAxis = new Vector3(m.M21, m.M22, m.M23);
            Vector3 zAxis;

            Vector3.Cross(ref xAxis, ref yAxis, out zAxis);
            Vector3.Cross(ref yAxis, ref zAxis, out xAxis);

            xAxis.Normalize();
            yAxis.Normalize();
            zAxis.Normalize();

            m.M11 = xAxis.X;
            m.M12 = xAxis.Y;
            m.M13 = xAxis.Z;
            m.M21 = yAxis.X;
            m.M22 = yAxis.Y;
            m.M23 = yAxis.Z;
            m.M31 = zAxis.X;
            m.M32 = zAxis.Y;
            m.M33 = zAxis.Z;
        }


        /// <summary>
        /// Registers the animation under nId; Dictionary.Add throws if the id is already taken.
        /// Poses are built only when the animation has none yet.
        /// </summary>
        public void AddAnimation(Animation animation, int nId)
        {
            animations.Add(nId, animation);
            animation.nId = nId;

            if (animation.poses != null) // this animation was loaded from an xnb file
                return;

            // build poses
            {
                // Gathers the keyframes of every bone found in boneMap, tagged with its bone
                // index; bones whose names are not in the map are dropped.
                List<Keyframe> keyframes = new List<Keyframe>();

                int numBones = animation.boneAnimations.Count;
                for (int i = 0; i < numBones; i++)
                {
                    BoneAnimation ba = animation.boneAnimations[i];

                    int bone = -1;
                    bool success = modelInfo.boneMap.TryGetValue(ba.name, out bone);
                    if (success)
                    {
                        int numFrames = ba.keyframes.Count;
                        for (int j = 0; j < numFrames; j++)
                        {
                            Keyframe k = ba.keyframes[j];
                            keyframes.Add(new Keyframe(bone, k.time, k.transform));
                        }
                    }
                }

                // Sorting by time lets the loop below group keyframes into one pose per distinct
                // time.
                keyframes.Sort(CompareKeyframeTimes);

                // Each distinct time opens a pose with one slot per bone, marked -2 until filled.
                // When the next time opens, the previous pose's unfilled slots take the bind pose
                // for pose 0 or the same bone from the pose before. Example: bone 2 keyed at 0 and
                // 100 ms, bone 5 only at 0: pose 1 takes bone 5's matrix from pose 0, stamped 100
                // ms.
                animation.poses = new List<Keyframe[]>();
                // One tick below zero, so the first keyframe, at any time of zero or more, opens
                // pose 0.
                TimeSpan prevTime = new TimeSpan(-1);
                int poseIndex = -1;

                int numKeyframes = keyframes.Count;
                for (int i = 0; i < numKeyframes; i++)
                {
                    if (keyframes[i].time != prevTime)
                    {
                        if (poseIndex == 0)
                        {
                            for (int j = 0; j < animation.poses[poseIndex].Length; j++)
                            {
                                if (animation.poses[poseIndex][j].bone == -2)
                                {
                                    animation.poses[poseIndex][j].bone = j;
                                    animation.poses[poseIndex][j].transform = modelInfo.bindPose[j];
                                    animation.poses[poseIndex][j].time = prevTime;
                                }
                            }
                        }
                        if (poseIndex > 0)
                        {
                            for (int j = 0; j < animation.poses[poseIndex].Length; j++)
                            {
                                if (animation.poses[poseIndex][j].bone == -2)
                                {
                                    animation.poses[poseIndex][j].bone = j;
                                    animation.poses[poseIndex][j].transform = animation.poses[poseIndex - 1][j].transform;
                                    animation.poses[poseIndex][j].time = prevTime;
                                }
                            }
                        }

                        prevTime = keyframes[i].time;
                        poseIndex++;

                        animation.poses.Add(new Keyframe[modelInfo.bindPose.Count]);
                        for (int j = 0; j < animation.poses[poseIndex].Length; j++)
                        {
                            animation.poses[poseIndex][j].bone = -2;
                        }
                    }
                    // A later keyframe for the same bone and time replaces an earlier one in the
                    // slot.
                    animation.poses[poseIndex][keyframes[i].bone] = keyframes[i];
                }
                // The last pose is completed here because no later time arrives to fill its gaps
                // inside the loop.
                for (int j = 0; j < animation.poses[poseIndex].Length; j++)
                {
                    if (animation.poses[poseIndex][j].bone == -2)
                    {
                        animation.poses[poseIndex][j].bone = j;
                        animation.poses[poseIndex][j].transform = poseIndex > 0 ? animation.poses[poseIndex - 1][j].transform : modelInfo.bindPose[j];
                        animation.poses[poseIndex][j].time = prevTime;
                    }
                }

                // The back-slot world array is used as scratch space; only the root entry is saved
                // and put back at the end, and boneTransforms is left holding the last pose.
                Matrix[] worldTransforms = states[currentState ^ 1].worldTransforms;
                Matrix startTransform = worldTransforms[this.startBone];
                for (int i = 0; i < worldTransforms.Length; i++)
                    worldTransforms[i] = modelInfo.absoluteTransform[i];

                // ortho normalization
                int numPoses = animation.poses.Count;
                // For each pose: compose local to world, orthonormalize every world matrix, then
                // convert back to local against the corrected parents, so the stored poses rebuild
                // into rigid world matrices without accumulated scale or shear.
                for (int i = 0; i < numPoses; i++)
                {
                    for (int j = 0; j < animation.poses[i].Length; j++)
                    {
                        boneTransforms[j] = animation.poses[i][j].transform;
                    }
                    worldTransforms[0] = boneTransforms[0];
                    // Negates the root's z row before children are composed against it. Since
                    // OrthoNormalize rebuilds z from x cross y, the root's stored z comes from
                    // that rebuild, and the negation only shapes the children's world matrices.
                    worldTransforms[0].M31 *= -1;
                    worldTransforms[0].M32 *= -1;
                    worldTransforms[0].M33 *= -1;

                    // Write the world transforms to proceeding bones.
                    for (int j = 1; j < worldTransforms.Length; j++)
                    {
                        int parentBone = modelInfo.skeletonHierarchy[j];

                        //NOTE the order of the multiplication here differs from usual
                        // because we're using row-major (transposed) matrices.
                        if (parentBone >= 0)
                        {
                            worldTransforms[j] = boneTransforms[j] * worldTransforms[parentBone];
                        }
                        else
                        {
                            // A bone with no parent uses its local matrix as its world matrix.
                            worldTransforms[j] = boneTransforms[j];
                        }
                    }

                    // ortho normalize for all bones
                    for (int j = 0; j < worldTransforms.Length; j++)
                    {
                        Matrix m = worldTransforms[j];
                        OrthoNormalize(ref m);
                        worldTransforms[j] = m;
                    }

                    for (int j = 0; j < worldTransforms.Length; j++)
                    {
                        int parentBone = modelInfo.skeletonHierarchy[j];

                        if (parentBone >= 0)
                        {
                            // Inverts the composition above: since world = local * parentWorld,
                            // local = world * inverse(parentWorld), so recomposing gives back the
                            // orthonormalized world matrix.
                            boneTransforms[j] = worldTransforms[j] * Matrix.Invert(worldTransforms[parentBone]);
                        }
                        else
                        {
                            boneTransforms[j] = worldTransforms[j];
                        }
                    }

                    for (int j = 0; j < animation.poses[i].Length; j++)
                    {
                        animation.poses[i][j].transform = boneTransforms[j];
                    }
                }


                worldTransforms[this.startBone] = startTransform;

                // For trick animations, poses in the first 400 ms are blended toward the bind pose
                // with weight 1 - t / 400 ms: t = 0 gives the bind pose exactly, t = 100 ms moves
                // 0.75 of the way, and from 400 ms on the pose is untouched. Lerping matrices
                // breaks orthonormality, so each result is orthonormalized again.
                if (animation.trick)
                {
                    TimeSpan preTime = new TimeSpan(0, 0, 0, 0, 400);
                    int poseCount = animation.poses.Count;
                    for (int i = 0; i < poseCount; i++)
                    {
                        for (int j = 0; j < animation.poses[i].Length; j++)
                        {
                            if (animation.poses[i][j].time < preTime)
                            {
                                float weight = 1.0f - (float)animation.poses[i][j].time.Ticks / (float)preTime.Ticks;
                                Matrix m = Matrix.Lerp(animation.poses[i][j].transform, modelInfo.bindPose[j], weight);
                                OrthoNormalize(ref m);
                                animation.poses[i][j].transform = m;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Orders keyframes by time only; the bone index plays no part in the order.
        /// </summary>
        private static int CompareKeyframeTimes(Keyframe a, Keyframe b)
        {
            return a.time.CompareTo(b.time);
        }

        /// <summary>
        /// One buffer slot; a Mesh keeps two of these, written and read alternately as currentState
        /// flips.
        /// </summary>
        internal struct State
        {
            internal Matrix[] worldTransforms;
            internal Matrix[] skinTransforms;
        }

        /// <summary>
        /// Samples the given animation at the given time in seconds and stores the result as the
        /// model's bind pose. Passing a zero delta with relativeToCurrentTime leaves the clock at
        /// the time just set. The bind pose lives in the shared ModelInfo, so every mesh on this
        /// model and every later fallback to the bind pose use the new pose. The previous animation
        /// and time are restored afterwards, but vel and acc stay at 1 and 0.
        /// </summary>
        public void SetBindPose(int animationId, float time)
        {
            Animation oldAnimation = this.currentAnimation;
            TimeSpan oldTime = this.currentTime;

            this.currentAnimation = animations[animationId];

            this.vel = 1.0f;
            this.acc = 0.0f;

            // move to time
            this.currentTime = TimeSpan.FromSeconds(time);
            this.UpdateBoneTransforms(TimeSpan.Zero, true);
            for(int i = 0; i < boneTransforms.Length; i++)
            {
                modelInfo.bindPose[i] = boneTransforms[i];
            }

            this.currentAnimation = oldAnimation;
            this.currentTime = oldTime;
        }

        public Animation GetCurrentAnimation()
        {
            return this.currentAnimation;
        }

        public Animation GetNextAnimation()
        {
            return this.nextAnimation;
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for an unknown id.
        /// </summary>
        public Animation GetAnimation(int Id)
        {
            return animations[Id];
        }

        /// <summary>
        /// With no current animation, UpdateBoneTransforms copies the bind pose on every call.
        /// </summary>
        public void StartBindPose()
        {
            this.currentAnimation = null;
            this.nextAnimation = null;
            this.acc = 0.0f;
            this.vel = 1.0f;
            this.currentTime = TimeSpan.Zero;
        }

        /// <summary>
        /// Switches immediately and restarts from time zero even if this animation is already
        /// playing. An unknown id throws from the dictionary lookup; the null check only catches an
        /// id registered with a null value.
        /// </summary>
        public void StartAnimationNoTransition(int Id)
        {
            Animation animation = animations[Id];
            if (animation == null)
                throw new ArgumentNullException("Animation");
            this.currentAnimation = animation;
            this.nextAnimation = null;
            this.acc = 0.0f;
            this.vel = 1.0f;
            this.currentTime = TimeSpan.Zero;
        }

        /// <summary>
        /// While a trick is playing, the request is queued and playback accelerates: toward forward
        /// if it is the same animation, toward reverse otherwise, and UpdateBoneTransforms switches
        /// to the queued one once time runs back to zero. Example: vel 1, acc -4 and 100 ms updates
        /// give vel 0.6, 0.2, then -0.2, so reverse play starts after about 250 ms. Otherwise a
        /// different animation starts from zero at once and the same one keeps playing.
        /// </summary>
        public void StartAnimation(int Id)
        {
            Animation animation = animations[Id];
            if (animation == null)
                throw new ArgumentNullException("Animation");

            if (this.currentAnimation != null && this.currentAnimation.trick)
            {
                this.nextAnimation = animation;
                if (this.currentAnimation == animation)
                    this.acc = 4.0f;
                else
                    this.acc = -4.0f;
            }
            else
            {
                if (this.currentAnimation != animation)
                {
                    this.currentAnimation = animation;
                    this.acc = 0.0f;
                    this.vel = 1.0f;
                    this.currentTime = TimeSpan.Zero;
                }
            }
        }

        /// <summary>
        /// Runs the chosen steps in pipeline order; currentState flips only when skin transforms
        /// are requested, so skipping that step leaves the new world matrices unpublished.
        /// </summary>
        public bool UpdateAnimation(TimeSpan time, bool relativeToCurrentTime, bool updateBoneTransforms, bool updateWorldTransforms, bool updateFrames, bool updateSkinTransforms)
        {
            bool atEnd = false;

            if(updateBoneTransforms)
                atEnd = UpdateBoneTransforms(time, relativeToCurrentTime);

            if (updateWorldTransforms)
                this.UpdateWorldTransforms();

            if (updateFrames)
                this.UpdateFrames();

            if (updateSkinTransforms)
            {
                this.UpdateSkinTransforms();
                currentState ^= 1;
            }

            return atEnd;
        }

        /// <summary>
        /// Samples currentAnimation into boneTransforms and returns true when a trick animation has
        /// reached its end.
        /// </summary>
        public bool UpdateBoneTransforms(TimeSpan time, bool relativeToCurrentTime)
        {
            bool atEnd = false;

            if (this.currentAnimation == null)
            {
                modelInfo.bindPose.CopyTo(boneTransforms, 0);
                return atEnd;
            }

            // In relative mode time is a delta: vel moves by acc per second of delta and is
            // clamped to [-1, 1], then the clock advances by the delta scaled by vel and the
            // animation's speed. TimeSpan.Milliseconds is only the millisecond component (0 to
            // 999), so a 1.2 s delta changes vel by acc * 0.2.
            if (relativeToCurrentTime)
            {
                this.vel += this.acc * time.Milliseconds / 1000.0f;
                if (this.vel > 1.0f)
                {
                    this.vel = 1.0f;
                }
                if (this.vel < -1.0f)
                {
                    this.vel = -1.0f;
                }

                // Example: a 16 ms delta with vel 1 and speed 2 advances currentTime by 32 ms; a
                // negative vel moves it backwards.
                time = this.currentTime + new TimeSpan((long)((float)time.Ticks * this.vel * this.currentAnimation.speed));
            }

            // Looping animations wrap by whole durations and clamp negative times to zero rather
            // than wrapping backwards. Example: duration 1 s and time 2.3 s give 0.3 s.
            if (!this.currentAnimation.trick)
            {
                while (time >= this.currentAnimation.duration)
                    time -= this.currentAnimation.duration;

                if (time < TimeSpan.Zero)
                    time = TimeSpan.Zero;
            }
            else
            {
                // Trick animations clamp at the end, report atEnd and freeze by zeroing vel.
                // Falling below zero ends the reverse play and switches to the queued animation,
                // which may be null and then yields the bind pose.
                if (time > this.currentAnimation.duration)
                {
                    time = this.currentAnimation.duration;
                    atEnd = true;
                    this.vel = 0.0f;
                }

                if (time < TimeSpan.Zero)
                {
                    time = TimeSpan.Zero;
                    this.vel = 1.0f;
                    this.acc = 0.0f;
                    this.currentAnimation = this.nextAnimation;
                    this.nextAnimation = null;
                }
            }

            if (this.currentAnimation == null)
            {
                modelInfo.bindPose.CopyTo(boneTransforms, 0);
                return atEnd;
            }

            this.currentTime = time;

            // Entry 0's time stands for the pose's time; poses built by AddAnimation stamp every
            // entry with the same time. For a trick the search stops one pose short, so past the
            // second-to-last pose's time that pose is held without blending.
            int endFrame = this.currentAnimation.poses.Count;
            if (this.currentAnimation.trick)
                endFrame--;

            int frame = 0;
            // Finds the first pose later than currentTime; prevFrame is the pose at or before it.
            for (; frame < endFrame && this.currentAnimation.poses[frame][0].time <= this.currentTime; frame++) ;
            int prevFrame = frame - 1;

            bool interpolate = true;
            if (frame == endFrame)
            {
                if (!this.currentAnimation.trick)
                {
                    // Past the last pose a looping animation blends toward pose 0, whose time is
                    // pushed one duration later below.
                    frame = 0;
                }
                else
                {
                    interpolate = false;
                }
            }

            for (int i = 0; i < this.currentAnimation.poses[prevFrame].Length; i++)
            {
                Keyframe kf = this.currentAnimation.poses[prevFrame][i];
                // Writes by each keyframe's bone index, which AddAnimation sets equal to its slot
                // index.
                boneTransforms[kf.bone] = kf.transform;
            }
            if (interpolate)
            {
                TimeSpan prevFrameTime = this.currentAnimation.poses[prevFrame][0].time;
                TimeSpan nextFrameTime = this.currentAnimation.poses[frame][0].time + (frame == 0 ? this.currentAnimation.duration : TimeSpan.Zero);
                // Fraction of the way from prevFrame to frame. Example: poses at 100 and 200 ms
                // with currentTime 130 ms give 0.3; with the last pose at 900 ms, pose 0 at 0 and
                // duration 1000 ms, 950 ms gives 0.5 on the wrap.
                float tween = (float)(this.currentTime.Ticks - prevFrameTime.Ticks) / (float)(nextFrameTime.Ticks - prevFrameTime.Ticks);
                for (int i = 0; i < this.currentAnimation.poses[frame].Length; i++)
                {
                    Keyframe kf = this.currentAnimation.poses[frame][i];
                    boneTransforms[kf.bone] = Matrix.Lerp(boneTransforms[kf.bone], kf.transform, tween);
                }
            }

            return atEnd;
        }
#endregion
#region Fields
        internal GalteZo tf;
        internal PhysicsScene ps;
        internal Model model;
        internal ModelInfo modelInfo;
        /// <summary>
        /// Null means the bind pose is shown.
        /// </summary>
        internal Animation currentAnimation;
        internal Animation nextAnimation;
        /// <summary>
        /// Playback position inside currentAnimation, stored after wrapping or clamping.
        /// </summary>
        internal TimeSpan currentTime;

        private string name;
        private string shortName;
        public string Name
        {
            get
            {
                return name;
            }
        }
        public string ShortName
        {
            get
            {
                return shortName;
            }
        }

        public string nodeName = "";

        /// <summary>
        /// vel is the playback rate multiplier, kept within [-1, 1] during relative updates; acc is
        /// its change per second of elapsed time.
        /// </summary>
        internal float vel = 1.0f;
        internal float acc = 1.0f;

        /// <summary>
        /// Null for a mesh that loaded its own model; otherwise the mesh whose model and pose this
        /// one shares.
        /// </summary>
        public Mesh referenceMesh;
        internal List<Mesh> instances = new List<Mesh>();
        private bool isInstance;
        /// <summary>
        /// Placement applied after the reference's bone matrices in GetWorldTransform,
        /// GetDrawTransform and the instancing buffer.
        /// </summary>
        private Matrix instanceTransform;
        DynamicVertexBuffer instanceVertexBuffer;
        /// <summary>
        /// Staging array for the instancing buffer, resized to the instance count by
        /// SetInstanceTransforms.
        /// </summary>
        private Matrix[] instanceTransforms = new Matrix[0];
        /// <summary>
        /// Reused for every instanced part rather than allocated per draw.
        /// </summary>
        private VertexBufferBinding[] vertexBufferBindings = new VertexBufferBinding[2];
        /// <summary>
        /// Index of the bone treated as the root: Transform reads and writes it, and frame loops
        /// and world composition start from it.
        /// </summary>
        private int startBone;

        public bool IsReference
        {
            get
            {
                return !isInstance;
            }
        }

        /// <summary>
        /// Two slots; the one at currentState is drawn and the other is written.
        /// </summary>
        internal State[] states = new State[2];
        /// <summary>
        /// Per-bone local matrices from the bind pose or the sampled animation;
        /// UpdateWorldTransforms composes them down the skeleton.
        /// </summary>
        internal Matrix[] boneTransforms;
        internal IDictionary<int, Animation> animations;

        /// <summary>
        /// True if any instance is selected; setting it applies the value to every instance, or to
        /// this object alone when it is an instance.
        /// </summary>
        public override bool Selected
        {
            get
            {
                for (int i = 0; i < numInstances; i++)
                {
                    if (getInstance(i).selected)
                        return true;
                }
                return false;
            }
            set
            {
                for (int i = 0; i < numInstances; i++)
                {
                    getInstance(i).selected = value;
                }
            }
        }

        /// <summary>
        /// Holds 0 or 1; every write toggles it with ^= 1. Being volatile, each read fetches the
        /// latest value instead of a cached one.
        /// </summary>
        internal volatile int currentState;

        /// <summary>
        /// Null until Instantiate runs and again after Destroy.
        /// </summary>
        internal Frame[] frames;

        /// <summary>
        /// New meshes start with only the Render bit set.
        /// </summary>
        internal Flags flags = Flags.Render;

        /// <summary>
        /// Values below 1 turn culling off in CullMode; changing it through Priority re-sorts tf's
        /// meshes.
        /// </summary>
        protected float priority = 1.0f;
        internal int nearestWayPointId = -1;

        internal bool isRenderEnabled = true;
#endregion
    }
}
