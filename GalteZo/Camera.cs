/*
 * Drives a game camera that either flies freely under gamepad control or follows a target bike
 * through its own small physics simulation. In follow mode a Traveller body collides with the
 * terrain in a private world and quad-tree space. It is pulled toward the midpoint of the bike's
 * two camera targets, at a distance that grows with speed, and its pose becomes the camera
 * transform. Setting Transform or View, or calling UpdateState, writes a full matrix set into the
 * inactive slot of a two-entry state array and then flips currentState, so readers always get a
 * complete set. CreateTerrain must have stored heights before CreatePhysics, and CreatePhysics
 * must run before UpdatePhysics.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Ode;
using Ode.Joints;

namespace GalteZo
{
    public class Camera
    {

        private const bool tunableManagerEnabled = true;

        /// <summary>
        /// One complete set of camera matrices: view is the inverse of transform,
        /// worldToScreenMatrix is view times the game's projection, and screenToWorldMatrix is its
        /// inverse.
        /// </summary>
        public struct State
        {
            public Matrix transform;
            public Matrix view;

            public Matrix worldToScreenMatrix;
            public Matrix screenToWorldMatrix;

        }

        /// <summary>
        /// Two slots for publishing matrices: writers fill slot currentState ^ 1 and then flip
        /// currentState, so it is always 0 or 1.
        /// </summary>
        public State[] states = new State[2];
        /// <summary>
        /// Volatile so that every read of the index sees the latest flip rather than a cached
        /// value.
        /// </summary>
        public volatile int currentState;

        private ThreadVariables threadVariables = new ThreadVariables();

        
        
        public void CreatePhysics()
        {
            world = new World(threadVariables);
            // All camera physics, including the terrain and the traveller, lives in this space.
            space = new QuadTreeSpace(null, new Vector2(0, 0), new Vector2(100000, 100000), 2);

            

            // Reads the heights and length that CreateTerrain stored while world was still null,
            // so CreateTerrain must be called first.
            terrain = new TerrainTrackAndPerimeterZ(space, heights[0], heights[1], length);

            contactGroup = new JointGroup();
            // Cached once, because passing the method group to Collide every step would allocate a
            // new delegate each time.
            nearCallBackAction = NearCallback;

            traveller = new Traveller(world, space);
            traveller.terrain = terrain;
            
            // Places the traveller at the current camera pose; the setter does nothing until a
            // target bike is set.
            TravellerTransform = Transform;

            mode = CameraMode.FollowBike;
        }

        /// <summary>
        /// Before CreatePhysics this only stores its arguments for later use; afterwards it
        /// destroys the old terrain and rebuilds it in the same space, then re-points the traveller
        /// at it.
        /// </summary>
        internal void CreateTerrain(float[][] heights, float length)
        {
            if (world == null)
            {
                this.heights = heights;
                this.length = length;
                return;
            }
            if (terrain != null)
                terrain.Destroy();

            terrain = new TerrainTrackAndPerimeterZ(space, heights[0], heights[1], length);
            traveller.terrain = terrain;
        }
        #region Physics


        /// <summary>
        /// Order matters: contacts from the previous step are cleared, new ones are generated, the
        /// world is stepped with them, and then the space is updated after the bodies have moved.
        /// </summary>
        public void UpdatePhysics(float deltaTime)
        {
            contactGroup.EmptyContacts();

            space.Collide(this, nearCallBackAction);

            
            world.QuickStep(deltaTime);

            space.Update();
        }


        private void NearCallback(object data, Ode.Geom o1, Ode.Geom o2)
        {

            Body body1 = o1.Body;
            Body body2 = o2.Body;

            int oldContactPoints = contactGroup.Cur;
            // Contact geoms are written into the group's array starting at its current fill index
            // Cur, and each GetNewContact below takes the next of those entries.
            int collisionPoints = Geom.Collide(o1, o2, Geom.CollisionFlags.None, contactGroup.contactGeoms, oldContactPoints);

            for (int i = 0; i < collisionPoints; i++)
            {
                Contact contact = contactGroup.GetNewContact();

                // Contacts are frictionless (mu 0) with a small soft CFM, so the traveller slides
                // along the terrain instead of sticking to it.
                contact.contactGeom.info.surface.mode = SurfaceParameters.Mode.ApproxMue1 | SurfaceParameters.Mode.ApproxMue2 | SurfaceParameters.Mode.SoftCFM;
                contact.contactGeom.info.surface.mu = 0f;
                contact.contactGeom.info.surface.soft_cfm = 0.00001f;

                // Caps penetration at 1 so that one deep overlap cannot launch the body; a depth
                // of 3.2 is resolved as 1.
                if (contact.contactGeom.depth > 1f)
                    contact.contactGeom.depth = 1f;
                
                contact.Attach(body1, body2);
                contact.World = world;
                contact.JointGroup = contactGroup;



            }
        }
        #endregion

        #region Input

        /// <summary>
        /// Keeps its value between frames; the Crashed branch reuses the last heading rather than
        /// computing a new one.
        /// </summary>
        Vector3 frontOfBike = new Vector3(1, 0, 0);


        /// <summary>
        /// Each tuning value is registered with TunableManager under its name and read as a float
        /// in MoveFollowBike.
        /// </summary>
        Tunable defaultpitch = TunableManager.Add("defaultpitch", 0.113f, tunableManagerEnabled);
        Tunable pitchFactor =  TunableManager.Add("pitchFactor", 1f, tunableManagerEnabled);
        
        Tunable yawRight =  TunableManager.Add("yawRight", (float)(Math.PI / 2), tunableManagerEnabled);
        Tunable minDistance =  TunableManager.Add("minDistance", 705.8f, tunableManagerEnabled);
        Tunable velDistance =  TunableManager.Add("velDistance", 0.283f, tunableManagerEnabled);
        Tunable heightFactor =  TunableManager.Add("heightFactor", 0.205f, tunableManagerEnabled);
        Tunable cameraMinAngle =  TunableManager.Add("cameraMinAngle", -0.38f, tunableManagerEnabled);
        Tunable yawLeft =  TunableManager.Add("yawLeft", 1f, tunableManagerEnabled);

        public Bike TargetBike
        {
            get
            {
                return targetBike;
            }
            // With RenderOnlyOneBike set, hides the previous bike and shows only the new target.
            set
            {
                if (targetBike != null)
                    if (tf.RenderOnlyOneBike)
                        targetBike.IsRenderEnabled = false;

                targetBike = value;
                if (targetBike != null)
                    if (tf.RenderOnlyOneBike)
                        targetBike.IsRenderEnabled = true;


            }
        }
        /// <summary>
        /// Aims at the midpoint of the bike's two camera targets, chooses a follow distance and
        /// heading based on the bike state, then steers the traveller and rotates it by the
        /// player's camera stick.
        /// </summary>
        private void MoveFollowBike(Single deltatime)
        {

            if (targetBike == null)
                return;

            Vector3 target = targetBike.GetCameraTargetA().PhysicsTransform.Translation;
            target += targetBike.GetCameraTargetB().PhysicsTransform.Translation;
            target /= 2.0f;

            // Distance grows with speed: at a speed of 1000 it is 705.8 + 0.283 × 1000 = 988.8.
            float distance = minDistance + velDistance * targetBike.LinearVelocity100.Length();
            
            // Raises the aim point in proportion to the traveller's current distance; at 1000 it
            // rises by 205.
            target.Z += traveller.Distance * heightFactor;

            float distanceMult = 1f;
            switch (targetBike.State)
            {
                case Bike.BikeState.Stopped:


                    // Heading comes from the Down axis of target A, flattened to the horizontal
                    // plane.
                    frontOfBike = targetBike.GetCameraTargetA().PhysicsTransform.Down;
                    frontOfBike.Z = 0;
                    frontOfBike.Normalize();

                    // Lets the camera close in four times faster when it is much too far away;
                    // with a current distance of 2000, a desired 900 is below 1000, so the
                    // multiplier is 4.
                    if (distance < traveller.Distance * 0.5f)
                        distanceMult = 4f;
                    break;
                case Bike.BikeState.Controlled:
                    frontOfBike = targetBike.LinearVelocity10;
                    // Below a velocity length of 100, or with gravity off, heading comes from the
                    // bike's orientation instead of its motion.
                    if (frontOfBike.Length() < 100 || !tf.gravity)//No divide by zero issues
                        frontOfBike = targetBike.GetCameraTargetA().PhysicsTransform.Down;
                    frontOfBike.Z = 0;
                    frontOfBike.Normalize();


                    break;
                case Bike.BikeState.Crashed:
                    frontOfBike.Z = 0;
                    frontOfBike.Normalize();

                    // Adds the gap between the two camera targets, so the camera backs away as
                    // they separate.
                    float dist = (targetBike.GetCameraTargetA().PhysicsTransform.Translation - targetBike.GetCameraTargetB().PhysicsTransform.Translation).Length();
                    distance += dist;
                    break;
            }
            
            traveller.Position = target;
            traveller.Distance = distance;
            traveller.Update(deltatime,distanceMult);

            // TurnCamera.Y is clamped from below at cameraMinAngle; with Y = -1 the clamped value
            // is -0.38, so pitch is -(0.113 - 0.38) = 0.267.
            float playerpitch = -(defaultpitch + Math.Max(targetBike.TurnCamera.Y, (float)cameraMinAngle) * pitchFactor);
            float playeryaw = targetBike.TurnCamera.X * this.yawRight + targetBike.Turn * yawLeft * targetBike.Traction;
            float playerroll = 0;

            Matrix rot = Matrix.CreateFromYawPitchRoll(playeryaw, playerpitch, playerroll);
            var frame = this.traveller.GetRotation(frontOfBike);
            // The yaw, pitch and roll rotation is applied inside the horizontal frame built from
            // frontOfBike.
            this.traveller.SetRotation(frame, rot * frame);





        }
        /// <summary>
        /// Moves only the private transform field; it becomes visible to readers after UpdateState.
        /// Pushing it to the traveller lets follow mode resume from this pose.
        /// </summary>
        public void UpdateManual(Single deltatime)
        {
            MoveWithPaddle(deltatime);
            if (traveller != null)
            {               
                TravellerTransform = transform;
            }
        }

        public void Update(Single deltatime)
        {
            switch (mode)
            {
                // Any mode other than Manual and FollowBike leaves the camera where it is.
                default:
                    return;
                case CameraMode.Manual:
                    UpdateManual(deltatime);
                    break;
                case CameraMode.FollowBike:
                    if (traveller != null)
                    {
                        MoveFollowBike(deltatime);

                        // Copies the traveller pose into the private transform field; UpdateState
                        // publishes it.
                        transform = TravellerTransform;
                    }
                    break;

            }
        }


        public Matrix View
        {
            get
            {
                return states[currentState].view;
            }
            set
            {

                // The inverse of the new view becomes the camera transform, and the rest of the
                // inactive slot is derived from it before the flip.
                this.transform = Matrix.Invert(value);
                states[currentState^1].transform = transform;
                states[currentState^1].view = value;
                states[currentState ^ 1].worldToScreenMatrix = states[currentState^1].view * tf.Projection;
                states[currentState ^ 1].screenToWorldMatrix = Matrix.Invert(states[currentState ^ 1].worldToScreenMatrix);
                currentState ^= 1;

                TravellerTransform = transform;
            }
        }

        

        private Traveller traveller;

        public Matrix TravellerTransform
        {
            get
            {
                // Without a traveller this returns the identity matrix.
                if (traveller != null)
                {
                    Matrix travellerTransform = this.traveller.Transform;
                    travellerTransform.Translation = this.traveller.GeomPos;
                    // Mirrors the forward and right axes, converting between the traveller's
                    // orientation and the camera's.
                    travellerTransform.Forward = travellerTransform.Backward;
                    travellerTransform.Right = travellerTransform.Left;

                    return travellerTransform;
                }
                return Matrix.Identity;
            }
            set
            {
                if (traveller != null && targetBike != null)
                {
                    Vector3 Position = value.Translation;

                    Matrix travellerTransform = value;
                    
                    Vector3 target = targetBike.GetCameraTargetA().PhysicsTransform.Translation;
                    target += targetBike.GetCameraTargetB().PhysicsTransform.Translation;
                    target /= 2.0f;

                    
                    // Keeps the current separation between the camera and the bike midpoint as the
                    // traveller's follow distance.
                    float distance = (target - Position).Length();
                    
                    
                    // Moves the point forward by that distance; for a camera at the origin with
                    // the default forward axis and a distance of 50, the traveller is placed at
                    // (0, 0, -50).
                    target = Position - travellerTransform.Backward * distance;

                    travellerTransform.Translation = target;
                    travellerTransform.Forward = travellerTransform.Backward;
                    travellerTransform.Right = travellerTransform.Left;

                    
                    traveller.Reset(travellerTransform, distance);
                   
                }
            }
        }
        private World world;
        private Space space;
        private JointGroup contactGroup;
        private TerrainTrackAndPerimeterZ terrain;
        
        /// <summary>
        /// A single listener, refreshed from the camera pose in UpdateState.
        /// </summary>
        private Microsoft.Xna.Framework.Audio.AudioListener[] listeners = new Microsoft.Xna.Framework.Audio.AudioListener[] { new AudioListener() }; 
        private Action<object,Geom,Geom> nearCallBackAction;

        float[][] heights;
        float length;
        /// <summary>
        /// Stays Manual until CreatePhysics switches it to FollowBike.
        /// </summary>
        private CameraMode mode = CameraMode.Manual;

        Bike targetBike;
        GalteZo tf;
        public Single manualSpeed = 1;
        public Camera(GalteZo tf)
        {
            this.tf = tf;
        }


        public void ResetMouse()
        {
        }

        private Matrix transform = Matrix.Identity;


        #endregion
        
        
        #region Perspective
        public Matrix WorldToScreenMatrix
        {
            get
            {
                return states[currentState].worldToScreenMatrix;
            }
        }

        public Matrix ScreenToWorldMatrix
        {
            get
            {
                return states[currentState].screenToWorldMatrix;
            }
        }

        /// <summary>
        /// Expects X and Y in 0..1 with Y pointing down, and maps them to clip space -1..1 with Y
        /// flipped; (0.5, 0.5, z) becomes clip (0, 0, z). The final divide by W undoes the
        /// perspective.
        /// </summary>
        public Vector3 ScreenToWorld(Vector3 screenPos)
        {
            Vector4 clip = new Vector4(screenPos.X * 2f - 1f, screenPos.Y * -2f + 1f, screenPos.Z, 1f);
            Vector4 world = Vector4.Transform(clip, ScreenToWorldMatrix);
            return new Vector3(world.X / world.W, world.Y / world.W, world.Z / world.W);
        }

        /// <summary>
        /// Performs the reverse mapping of ScreenToWorld and returns Z as 0, discarding depth.
        /// </summary>
        public Vector3 WorldToScreen(Vector3 worldPos)
        {
            Vector4 clip = Vector4.Transform(worldPos, WorldToScreenMatrix);
            clip *= 1f / clip.W;
            clip.X = clip.X * 0.5f + 0.5f;
            clip.Y = -(clip.Y * 0.5f) + 0.5f;
            return new Vector3(clip.X, clip.Y, 0f);
        }
        
        #endregion

        private void MoveWithPaddle(Single deltaTime)
        {
            
            // While the tuning UI has focus the camera ignores the gamepad; without window focus
            // the empty state gives zero movement.
            if (TunableManager.Focus)
                return;
            
            Vector3 DPosition = new Vector3(0, 0, 0);  // translate
            Vector3 DRotation = new Vector3(0, 0, 0);  // rotation
            GamePadState2 gp = GamePadState2.Empty;
            if (tf.HasFocus)
                gp = tf.GamePad2.GetState();
            
            DRotation.X = gp.ThumbSticks.Right.Y;
            DRotation.Y = -gp.ThumbSticks.Right.X;

            DPosition.Z = gp.ThumbSticks.Left.Y;
            DPosition.X = gp.ThumbSticks.Left.X;
            DPosition.Y = gp.Triggers.Right - gp.Triggers.Left;

            // Speed is 3 units per second times manualSpeed: a full stick at 1/60 s moves 0.05 per
            // frame, or 0.5 while A is held.
            DPosition *= 3 * manualSpeed * deltaTime;
            DRotation *= 3 * deltaTime;

            if (gp.IsButtonPressed(Buttons2.A))
                DPosition *= 10;


            Move(DPosition, DRotation);

            
        }
        /// <summary>
        /// Axes are captured before any rotation is applied. Yaw turns around the world up vector,
        /// and vertical movement runs along the camera's own Up axis.
        /// </summary>
        private void Move(Vector3 DPosition, Vector3 DRotation)
        {
            Matrix D;

            Vector3 _X = transform.Right;
            Vector3 _Y = tf.UpWorld;
            Vector3 _Z = transform.Up;
            Vector3 _Forward = transform.Forward;
            Vector3 Position = transform.Translation;


            // Translation is removed before rotating so that the rotations pivot about the
            // camera's position; the moved position is re-applied last.
            transform.Translation = Vector3.Zero;




            // POSITION
            Position += _X * DPosition.X + _Z * DPosition.Y + _Forward * DPosition.Z;


            // ROTATION
            D = Matrix.CreateFromAxisAngle(_X, DRotation.X);
            transform *= D;
            D = Matrix.CreateFromAxisAngle(_Y, DRotation.Y);
            transform *= D;
            D = Matrix.CreateFromAxisAngle(_Forward, DRotation.Z);
            transform *= D;
            D = Matrix.CreateTranslation(Position);
            transform *= D;



            return;

        }


        /// <summary>
        /// Same publish sequence as View, but starting from the transform; it also re-seats the
        /// traveller.
        /// </summary>
        public Matrix Transform
        {
            get
            {
                return states[currentState].transform;
            }
            set
            {
                this.transform = value;
                states[currentState ^ 1].transform = transform;
                states[currentState ^ 1].view = Matrix.Invert(transform);
                states[currentState ^ 1].worldToScreenMatrix = states[currentState ^ 1].view * tf.Projection;
                states[currentState ^ 1].screenToWorldMatrix = Matrix.Invert(states[currentState ^ 1].worldToScreenMatrix);
                currentState ^= 1;

                TravellerTransform = transform;
            }
        }

        /// <summary>
        /// Publishes the private transform field through the double buffer, then moves the audio
        /// listener to the camera's pose. Listener velocity comes from the traveller when one
        /// exists and is zero otherwise.
        /// </summary>
        public void UpdateState()
        {
            states[currentState ^ 1].transform = transform;
            states[currentState ^ 1].view = Matrix.Invert(transform);
            states[currentState ^ 1].worldToScreenMatrix = states[currentState ^ 1].view * tf.Projection;
            states[currentState ^ 1].screenToWorldMatrix = Matrix.Invert(states[currentState ^ 1].worldToScreenMatrix);
            currentState ^= 1;


            listeners[0].Position = this.transform.Translation;
            listeners[0].Forward = this.transform.Forward;
            listeners[0].Up = this.transform.Up;


            if (traveller != null)
            {

                listeners[0].Velocity = traveller.GeomVel;

            }
            else
                listeners[0].Velocity = Vector3.Zero;
        }

        public void Draw()
        {

        }



        public CameraMode Mode
        {
            get { return mode; }
            // Wraps by NUM, so setting the value NUM gives mode 0, which allows cycling through
            // the modes.
            set { mode = (CameraMode)((int)value % (int)CameraMode.NUM); }
        }

        public AudioListener[] Listeners
        {
            get { return listeners; }
        }
    }
}
