/*
 * Holds the state of one rigid body (position, orientation as both quaternion and matrix,
 * velocities, mass and force accumulators) and keeps its attached geoms and the world's body list
 * in step with it. Setting the pose through a property keeps q and p.posr consistent and tells
 * every geom it moved. Step integrates position and orientation over one time step, then updates
 * the smoothed velocities that auto-disable thresholds are compared against. Forces and torques
 * added between steps collect in facc and tacc. A body is registered with its world on
 * construction and removed again by Destroy.
 */
using System;
using System.Collections.Generic;
using Ode.Joints;
using Microsoft.Xna.Framework;

namespace Ode
{
    public class Body : OdeMath
    {
        #region Flags

        /// <summary>
        /// Values are single bits so they can be combined with | and tested with &amp;; IsEnabled,
        /// IsGravityEnabled and IsAutoDisableEnabled each toggle one of them.
        /// </summary>
        public enum Flags { FiniteRotation = 0x1, // Use finite rotations!
     FiniteRotationAxis = 0x2, // Use finite rotations only along axis!
     Disabled = 0x4, NoGravity = 0x8, AutoDisable = 0x10, };
        #endregion

        public World world;
        public object data;
        public Flags flags;
        /// <summary>
        /// Set by the Mass setter to the reciprocal of the largest entry of the inverse inertia
        /// matrix.
        /// </summary>
        internal float minI;
        internal int tag;
        public List<Geom> geoms = new List<Geom>();
        internal JointNodeList jointNodes = new JointNodeList();

        // constructor/destructor
        public Body(World world)
        {
            // Clearing the field first makes the World setter skip removal from a previous list
            // and only add this body to the new world.
            this.world = null;
            World = world;
            flags = 0;
            mass.SetDefault();
            invI.SetIdentity();
            invMass = 1;
            p.posr.SetIdentity();
            q.SetIdentity();
            lvel.SetZero();
            avel.SetZero();
            facc.SetZero();
            tacc.SetZero();
            cforcel.SetZero();
            cforcea.SetZero();
            finite_rot_axis.SetZero();
            // Must run before the two lines below, which seed the countdowns from the adis
            // settings it copies from the world.
            SetAutoDisableDefaults();
            adis_stepsleft = adis.idle_steps;
            adis_timeleft = adis.idle_time;
            AutoDisableAverageSamplesCount = adis.average_samples;
        }
        ~Body()
        {
            Destroy();
        }
        public void Destroy()
        {
            // Geoms are taken from the end of the list; each loop ends only when the Body setter
            // or Detach removes that entry, so the count keeps falling.
            World = null;

            //destroy all attached geoms
            while (geoms.Count > 0)
                geoms[geoms.Count - 1].Body = null;
            //detach all attached joints
            while (jointNodes.Count > 0)
                jointNodes[jointNodes.Count - 1].joint.Detach();
        }
        public World World
        {
            get { return world; }
            // Moves the body between worlds' body lists, so one body is listed in at most one
            // world at a time.
            set
            {
                if (world != null)
                    world.bodies.Remove(this);
                world = value;
                if (world != null)
                    world.bodies.Add(this);
            }

        }


        // body state ///////////////////////////////

        public object Data { get { return data; } set { data = value; } }


        /// <summary>
        /// Writes only the translation; the rotation is unchanged, but geoms are still told they
        /// moved.
        /// </summary>
        public dVector3 Position { get { return p.posr.pos; } set { p.posr.pos = value; for (int i = 0; i < geoms.Count; i++) geoms[i].Moved(); } }
        public dMatrix Rotation
        {
            get { return p.posr.R; }
            set
            {
                // Round-tripping through a normalized quaternion keeps q and the matrix in
                // agreement and rebuilds a proper rotation even from a slightly skewed input
                // matrix.
                dRtoQ(ref value, out q);
                dNormalize4(ref q);
                dQtoR(ref q, ref p.posr);
                for (int i = 0; i < geoms.Count; i++) geoms[i].Moved();
            }
        }
        public dMatrix Transform { get { return p.posr; }
			set { 
					dRtoQ(ref value, out q);
					dNormalize4(ref q);
					dQtoR(ref q, ref p.posr);
					// The rotation is rebuilt first and the translation copied afterwards, so both
					// parts of the given transform end up in p.posr.
					p.posr.pos=value.pos;
					for(int i=0;i<geoms.Count;i++)geoms[i].Moved();
				 }
		}
        public dQuaternion Quaternion
        {
            get { return q; }
            set { q=value;
				dNormalize4(ref q);
				dQtoR(ref q, ref p.posr);
				for (int i = 0; i < geoms.Count; i++) geoms[i].Moved();
             }
        }
        public dVector3 LinearVel
        {
            get { return lvel; }
            set { lvel = value;
                  // Resetting both averages to the new velocity stops the smoothed values from
                  // lagging behind a velocity that was set directly, and the body is re-enabled.
                  average_lvel = value;
                  average_lvel10 = value;
                  IsEnabled = true;
                 }
        }
        public dVector3 AngularVel
        {
            get { return avel; }
            set { avel = value;
                  average_avel = value;
                  average_avel10 = value;
                  IsEnabled = true;
                }
        }


        // mass parameters

        public Mass Mass { get { return mass; } 
                                        set 
                                        { 
                                            mass = value; 
                                            // compute inverse inertia matrix
                                            dInvertPDMatrix(ref mass.I, out invI);
                                            // invMass is the reciprocal of the mass carried in the
                                            // new value.
                                            invMass = dRecip(value.mass);
                                            float max = float.MinValue;
                                            for (int i = 0; i < 3; i++)
                                                for (int j = 0; j < 3; j++)
                                                    if (invI[i, j] > max)
                                                        max = invI[i, j];
                                            minI = 1 / max;
                                        }
        }

        // state setting
        /// <summary>
        /// Accumulates force to the force accumulator, which is applied to the object on the simulation step.
        /// </summary>
        /// <param name="x">Force on X.</param>
        /// <param name="y">Force on Y.</param>
        /// <param name="z">Force on Z.</param>
        public void AddForce(float x, float y, float z)
        {
            // Adds to the accumulator rather than replacing it, so several calls before a step sum
            // up.
            facc.X += x;
            facc.Y += y;
            facc.Z += z;
        }
        public void AddTorque(float x, float y, float z)
        {
            tacc.X += x;
            tacc.Y += y;
            tacc.Z += z;
        }
        public void AddForce(dVector3 force)
        {
            facc += force;
        }
        public void AddTorque(dVector3 torque)
        {
            tacc += torque;
        }

        /// <summary>
        /// Gets total force on the body during the simulation step. To gain acceleration caused by the current received force total, divide this by Body.Mass.
        /// </summary>
        public dVector3 Force { get { return cforcel; } }
        /// <summary>
        /// Gets total torque on the body during the simulation step. To gain acceleration caused by the current received torque total, multiply this with Body.Mass.I's inverse matrix.
        /// </summary>
        public dVector3 Torque { get { return cforcea; } }
        /// <summary>
        /// Add a force that acts on a body at a certain position.
        /// </summary>
        /// <param name="relForce">The relative force vector to apply.</param>
        /// <param name="relPos">The relative position to apply the force at.</param>
        public void AddRelForceAtRelPos(dVector3 relForce, dVector3 relPos)
        {
            dVector3 globalForce, globalPos;
            // Both vectors are rotated from body axes into world axes; the position is not
            // translated, so the lever arm stays relative to the body origin.
            dMULTIPLY0_331(out globalForce, ref p.posr, ref relForce);
            dMULTIPLY0_331(out globalPos, ref p.posr, ref relPos);
            //force
            facc += globalForce;
            //torque
            tacc += dVector3.Cross(ref globalPos, ref globalForce);
        }

        /// <summary>
        /// Gets position relative to the object.
        /// </summary>
        /// <param name="pos">World position.</param>
        /// <returns>Position in relative of the object.</returns>
        public dVector3 GetPosRelPoint(dVector3 pos)
        {
            dVector3 a = pos - p.posr.pos;
            dVector3 q;
            // Multiplies by the transpose of the rotation, which for an orthonormal rotation
            // undoes it and turns a world offset into body axes; the local q hides the quaternion
            // field.
            dMULTIPLY1_331(out q, ref p.posr, ref a);
            return q;
        }


        // isEnabled action
        public bool IsEnabled
        {
            get { return (flags & Flags.Disabled) == 0; }
            set
            {
                // Nothing happens when the state is already the requested one, so geoms are not
                // marked dirty needlessly.
                if (value != ((flags & Flags.Disabled) == 0))
                {
                    if (value)
                        flags &= ~Flags.Disabled;
                    else
                        flags |= Flags.Disabled;
                    //if enable status is changed, mark each geom in its space as dirty
                    for (int i = 0; i < geoms.Count; i++)
                    {
                        Geom geom = geoms[i];
                        if (geom.parent_space != null)
                        {
                            // Only geoms inside a space are flagged, and the space is told so it
                            // can refresh their bounds.
                            geom.flags |= Geom.Flags.GEOM_DIRTY | Geom.Flags.GEOM_AABB_BAD;
                            geom.parent_space.dirty(geom);
                        }
                    }
                }

            }
        }

        public bool IsGravityEnabled
        {
            get { return (flags & Flags.NoGravity) == 0; }
            // The flag stores the negation, so true clears NoGravity.
            set { if (value) flags &= ~Flags.NoGravity; else flags |= Flags.NoGravity; }
        }

        // AUTO DISABLE FUNCTIONS

        public float AutoDisableLinearThreshold
        {
            // Stored squared; setting 0.1 stores 0.01 and reading returns 0.1 again.
            get { return dSqrt(adis.linear_average_threshold); }
            set { adis.linear_average_threshold = value * value; }
        }

        public float AutoDisableAngularThreshold
        {
            get { return dSqrt(adis.angular_average_threshold); }
            set { adis.angular_average_threshold = value * value; }
        }

        public uint AutoDisableAverageSamplesCount
        {
            get { return adis.average_samples; }
            set { adis.average_samples = value; }
        }

        public int AutoDisableSteps
        {
            get { return adis.idle_steps; }
            set { adis.idle_steps = value; }
        }

        public float AutoDisableTime
        {
            get { return adis.idle_time; }
            set { adis.idle_time = value; }
        }

        public bool IsAutoDisableEnabled
        {
            get { return ((flags & Flags.AutoDisable) != 0); }
            set
            {
                if (!value)
                {
                    // Turning auto-disable off also wakes the body and restores idle steps, idle
                    // time and sample count from the world.
                    flags &= ~Flags.AutoDisable;
                    IsEnabled = true;
                    this.adis.idle_steps = world.adis.idle_steps;
                    this.adis.idle_time = world.adis.idle_time;
                    AutoDisableAverageSamplesCount = world.AutoDisableAverageSamplesCount;
                }
                else
                    flags |= Flags.AutoDisable;
            }
        }

        public Vector3 InstantaneousLinearVelocity { get { return (Vector3)lvel; } }
        public Vector3 InstantaneousAngularVelocity { get { return (Vector3)avel; } }

        public Vector3 AverageLinearVelocity { get { return (Vector3)average_lvel; } }
        public Vector3 AverageAngularVelocity { get { return (Vector3)average_avel; } }

        public Vector3 AverageLinearVelocity10 { get { return (Vector3)average_lvel10; } }
        public Vector3 AverageAngularVelocity10 { get { return (Vector3)average_avel10; } }

        public void SetAutoDisableDefaults()
        {
            // Copies the world's auto-disable settings into this body; later changes on either
            // side do not affect the other's fields.
            adis = world.adis;
            IsAutoDisableEnabled = world.IsAutoDisableEnabled;
        }

        // Integrate the equations of motion
        public void Step(float h)
        {
            {
                // Explicit Euler step: position moves by h times the linear velocity.
                p.posr.pos.X += h * lvel.X;
                p.posr.pos.Y += h * lvel.Y;
                p.posr.pos.Z += h * lvel.Z;
            }
            dQuaternion dq;
            // dq is the quaternion rate of change from the angular velocity; after adding h times
            // it the quaternion drifts off unit length, so it is normalized before the matrix is
            // rebuilt.
            dDQfromW(out dq, ref avel, ref q);
            q.W += h * dq.W;
            q.X += h * dq.X;
            q.Y += h * dq.Y;
            q.Z += h * dq.Z;
            dNormalize4(ref q);
            dQtoR(ref q, ref p.posr);
            // notify all attached geoms that this body has moved
            for (int i = 0, n = geoms.Count; i < n; i++)
                geoms[i].Moved();
            // Exponential moving average with weight 1/average_samples; with 10 samples, an
            // average of 0 and a velocity of 2 gives 0.2 after one step.
            float rate = 1.0f / adis.average_samples;
            float one_m_rate;

            one_m_rate = 1 - rate;
            average_lvel.X = average_lvel.X * one_m_rate + lvel.X * rate;
            average_lvel.Y = average_lvel.Y * one_m_rate + lvel.Y * rate;
            average_lvel.Z = average_lvel.Z * one_m_rate + lvel.Z * rate;

            average_avel.X = average_avel.X * one_m_rate + avel.X * rate;
            average_avel.Y = average_avel.Y * one_m_rate + avel.Y * rate;
            average_avel.Z = average_avel.Z * one_m_rate + avel.Z * rate;

            // The second pair of averages always uses weight 0.1, whatever the sample count.
            const float rate10 = 0.1f;
            one_m_rate = 1 - rate10;
            average_lvel10.X = average_lvel10.X * one_m_rate + lvel.X * rate10;
            average_lvel10.Y = average_lvel10.Y * one_m_rate + lvel.Y * rate10;
            average_lvel10.Z = average_lvel10.Z * one_m_rate + lvel.Z * rate10;

            average_avel10.X = average_avel10.X * one_m_rate + avel.X * rate10;
            average_avel10.Y = average_avel10.Y * one_m_rate + avel.Y * rate10;
            average_avel10.Z = average_avel10.Z * one_m_rate + avel.Z * rate10;

        }

        public override string ToString()
        {
            // Uses the user data's text when present so bodies can be told apart when printed.
            if (Data != null)
                return Data.ToString();
            return base.ToString();
        }


        internal Mass mass = new Mass();
        internal dMatrix invI = new dMatrix();
        internal float invMass = 1.0f;
        internal dQuaternion q = new dQuaternion();
        /// <summary>
        /// Written directly by the LinearVel setter and read by Step to advance the position.
        /// </summary>
        public dVector3 lvel = new dVector3(); // Linear velocity of body's center, at time t
        internal dVector3 avel = new dVector3(); // Angular velocity of body's frame at time t
        /// <summary>
        /// facc and tacc collect forces and torques added since they were last cleared.
        /// </summary>
        internal dVector3 facc = new dVector3();
        internal dVector3 tacc = new dVector3();
        internal dVector3 cforcel = new dVector3();
        internal dVector3 cforcea = new dVector3();
        internal dVector3 finite_rot_axis = new dVector3();
        internal AutoDisable adis;
        /// <summary>
        /// Countdowns seeded from the idle time and idle steps in the constructor.
        /// </summary>
        internal float adis_timeleft;
        internal int adis_stepsleft;
        internal dVector3 average_lvel = (dVector3)Vector3.Zero;
        internal dVector3 average_avel = (dVector3)Vector3.Zero;
        internal dVector3 average_lvel10 = (dVector3)Vector3.Zero;
        internal dVector3 average_avel10 = (dVector3)Vector3.Zero;
        /// <summary>
        /// Holds both the rotation matrix and the position that Step, the pose setters and the
        /// geoms read.
        /// </summary>
        public PosR p = new PosR();

    }
}
