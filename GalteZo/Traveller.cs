/*
 * Traveller moves an ODE physics body toward a goal position with a spring-damper force and turns
 * it with an angular motor, while a sphere geom sits at a smoothed distance behind it along local
 * -Z. Setters for Position, Distance and Transform only store goals or targets; Update, called
 * each step, applies the forces and eases the distance. When the goal is farther than
 * CameraMaxDisp, Update pulls toward a nearer point lifted above the terrain, aims the motor along
 * the path and blocks SetRotation. terrain must be assigned before Update reaches that far-goal
 * case.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Ode;
using Ode.Joints;

namespace GalteZo
{
    internal class Traveller
    {
        /// <summary>
        /// Passed to every TunableManager.Add call below.
        /// </summary>
        const bool tunableManagerEnabled = false;
        Ode.Body body;
        Ode.Geom geom;
        Ode.Joints.AMotor aMotor;
        internal Ode.TerrainTrackAndPerimeterZ terrain;
        /// <summary>
        /// Goal stored by the Position setter; Update pulls the body toward it.
        /// </summary>
        Vector3 targetPosition = new Vector3();
        /// <summary>
        /// Current offset of the geom behind the body; Update eases it toward targetDistance.
        /// </summary>
        float distance = 1000.0f;
        float targetDistance;
        /// <summary>
        /// Rate of change of distance, integrated in Update.
        /// </summary>
        float distanceVelocity;
        /// <summary>
        /// Set by Update when the goal is beyond CameraMaxDisp; while set, SetRotation does
        /// nothing.
        /// </summary>
        bool travelling;

        Tunable CameraRotateFMax = TunableManager.Add("CameraRotateFMax", 1.0f, tunableManagerEnabled);
        Tunable CameraYawVel = TunableManager.Add("CameraYawVel", 1.0f, tunableManagerEnabled);
        Tunable CameraMaxDisp = TunableManager.Add("CameraMaxDisp", 50.0f * 100.0f, tunableManagerEnabled);
        Tunable CameraLinearSpring = TunableManager.Add("CameraLinearSpring", 15.8f, tunableManagerEnabled);
        Tunable CameraLinearDamping = TunableManager.Add("CameraLinearDamping", 1.35f * 10.0f, tunableManagerEnabled);
        Tunable CameraAngularSpring = TunableManager.Add("CameraAngularSpring", 1.0f, tunableManagerEnabled);
        Tunable CameraAngularDamping = TunableManager.Add("CameraAngularDamping", 0.9f, tunableManagerEnabled);
        Tunable CameraDistanceSpring = TunableManager.Add("CameraDistanceSpring", 0.49f, tunableManagerEnabled);
        Tunable CameraDistanceDamping = TunableManager.Add("CameraDistanceDamping", 1.25f, tunableManagerEnabled);

        internal Traveller(Ode.World world, Ode.Space space)
        {
            // Create the body that the geom is attached to.
            body = new Ode.Body(world);
            Ode.Mass mass = new Ode.Mass();
            // Density 0.001 and radius 10 keep the body very light.
            mass.SetSphere(0.001f, 10);
            body.Mass = mass;

            // Create the geom.
            float r = 50.0f;
            geom = new Ode.Sphere(space, r);
            geom.Body = body;

            geom.OffsetTransform = Matrix.CreateTranslation(new Vector3(0.0f, 0.0f, -distance));

            // Create the AMotor joint that we use to calculate angular acceleration.
            aMotor = new Ode.Joints.AMotor(world, null);
            // With no first body, the motor acts on this body alone.
            aMotor.Attach(null, body);
            aMotor.SetNumAxes(3);
            aMotor.SetAxis(0, 0, Vector3.UnitX);
            aMotor.SetAxis(2, 0, Vector3.UnitZ);
            aMotor.SetMode(Ode.Joints.AMotor.Mode.User);
        }

        internal Vector3 GeomVel
        {
            get
            {
                // Velocity of a point on a rigid body, v + ω × r, where r runs from the body
                // centre to the geom centre.
                return body.LinearVel + Vector3.Cross(body.AngularVel, geom.Position - body.Position);
            }
        }

        internal Vector3 Position
        {
            get
            {
                return body.Position;
            }
            set
            {
                // Only the goal is stored; the getter keeps returning the body's present position
                // until Update moves it.
                targetPosition = value;
            }
        }

        internal Vector3 GeomPos
        {
            get
            {
                return geom.Position;
            }
        }

        internal void SetRotation(Matrix frame, Matrix target)
        {
            if (!travelling) {
                aMotor.SetRotation(frame, target, 0.001f);
            }
        }

        internal void Rotate(float yawVel, float pitch)
        {
            aMotor.SetStop(pitch + MathHelper.PiOver2);
            // Float min and max stops leave the third axis unbounded, so yaw follows Vel3, limited
            // by CameraRotateFMax.
            aMotor.SetStop3(float.MinValue, float.MaxValue);

            aMotor.SetParam(Ode.Joints.Joint.Param.FMax3, CameraRotateFMax);
            aMotor.SetParam(Ode.Joints.Joint.Param.Vel3, yawVel * CameraYawVel);
            aMotor.SetStop2(0.0f);
        }

        internal Matrix Transform
        {
            get
            {
                return body.Transform;
            }

            set
            {
                // Only sets the motor's rotation target; the body is not moved here.
                aMotor.SetRotation(value, 0.001f);
            }
        }

        internal float Distance
        {
            get
            {
                return distance;
            }

            set
            {
                // Only the target changes; the reported distance eases toward it over later
                // Updates.
                targetDistance = value;
            }
        }

        internal void Reset(Matrix transform, float targetDistance)
        {
            // Setting both the current and target distance, and both the body and the motor,
            // places the camera with no spring or swing transient.
            distance = targetDistance;
            Distance = targetDistance;

            body.Transform = transform;
            Transform = transform;
        }

        internal void Update(float deltatime, float dampingFactor)
        {
            const float sphereRadius = 0.9f;
            // This local copy shadows the field, so clamping below alters only this step's goal.
            Vector3 targetPosition = this.targetPosition;
            Vector3 direction = targetPosition - Position;
            float length = direction.Length();
            // With CameraMaxDisp 5000 and a goal 8000 away, the step goal is 5000 along the path,
            // raised to at least 4500 above the terrain.
            travelling = length > CameraMaxDisp;
            if (travelling) {
                direction /= length;
                targetPosition = Position + direction * CameraMaxDisp;
                targetPosition.Z = Math.Max(terrain.GetHeight(targetPosition.X, targetPosition.Y)
                    + CameraMaxDisp * sphereRadius, targetPosition.Z);
                direction = targetPosition - Position;
                direction.Normalize();
                aMotor.SetRotation(GetRotation(direction), 0.001f);
                direction *= CameraMaxDisp;
            }

            // Spring force on the offset minus damping on velocity, both scaled by 1000.
            direction *= CameraLinearSpring * 1000.0f;
            Vector3 velocity = body.LinearVel;
            velocity *= CameraLinearDamping * 1000.0f;
            body.AddForce(direction - velocity);

            float erp, cfm;
            // ERP and CFM come from angular spring and damping; dampingFactor scales only the
            // damping.
            TF.ComputeERPCFM(out erp, out cfm, CameraAngularSpring, CameraAngularDamping * dampingFactor);
            aMotor.SetParam(Ode.Joints.Joint.Param.ERP3, erp);
            aMotor.SetParam(Ode.Joints.Joint.Param.CFM3, cfm);

            // Velocity is updated before position: distance 1000, target 1200, velocity 0, dt 0.1
            // give velocity 9.8 and distance 1000.98.
            float f = (targetDistance - distance) * CameraDistanceSpring;
            float d = distanceVelocity * CameraDistanceDamping;
            distanceVelocity += (f - d) * deltatime;
            distance += distanceVelocity * deltatime;

            geom.OffsetTransform = Matrix.CreateTranslation(new Vector3(0.0f, 0.0f, -distance));
        }

        internal Matrix GetRotation(Vector3 frontOfBike)
        {
            Vector3 front = frontOfBike;
            // Basis rows left, up and front: front (0,1,0) gives left (-1,0,0) and up (0,0,1).
            Vector3 left = Vector3.Cross(Vector3.UnitZ, front);
            left.Normalize();
            Vector3 up = Vector3.Cross(front, left);
            up.Normalize();
            return new Matrix(
                left.X, left.Y, left.Z, 0.0f,
                up.X, up.Y, up.Z, 0.0f,
                front.X, front.Y, front.Z, 0.0f,
                0.0f, 0.0f, 0.0f, 1.0f);
        }
    }
}
