/*
 * Holds the stop and motor settings of one joint axis and turns them into at most one constraint
 * row per step. A joint first calls testRotationalLimit or testLinearLimit with the current angle
 * or position, which records which stop is reached and by how much. It then calls addLimot with
 * the world axis, and addLimot reads those recorded results. init resets the axis to free and
 * unpowered, taking CFM and ERP from the world when one is given.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode.Joints
{
    /// Limit and motor of one joint axis. Convention: d(angle or pos)/dt = ax . (body0 - body1) velocity.
    public class JointLimitMotor
    {
        public float vel, fmax, lostop, histop, fudge_factor, normal_cfm, stop_erp, stop_cfm, bounce;
        public float suspension_erp, suspension_cfm, suspension_preload;   // Hinge2's suspension
        public int limit; public float limit_err;

        /// <summary>
        /// Stops at plus or minus dInfinity mean no limit. Without a world, the defaults are CFM
        /// 1e-5 and stop ERP 0.2.
        /// </summary>
        public void init(World world) {
            vel = 0;
            fmax = 0;
            lostop = -OdeMath.dInfinity;
            histop = OdeMath.dInfinity;
            fudge_factor = 1;
            normal_cfm = world != null ? world.CFM : 1e-5f;
            stop_erp = world != null ? world.ERP : 0.2f;
            stop_cfm = normal_cfm;
            bounce = 0;
            suspension_erp = 0.5f;
            suspension_cfm = 0;
            suspension_preload = 0;
            limit = 0;
            limit_err = 0;
        }

        // no lostop <= histop check: SetStop(lo, hi) and SetStop(v) move both stops every frame in any order
        public void set(Joint.Param p, float value) {
            switch (p) {
                case Joint.Param.LoStop: lostop = value; break;
                case Joint.Param.HiStop: histop = value; break;
                case Joint.Param.Vel: vel = value; break;
                // A negative FMax or a fudge factor outside [0, 1] is ignored and the old value
                // kept; all other parameters are stored as given.
                case Joint.Param.FMax: if (value >= 0) fmax = value; break;
                case Joint.Param.FudgeFactor: if (value >= 0 && value <= 1) fudge_factor = value; break;
                case Joint.Param.Bounce: bounce = value; break;
                case Joint.Param.CFM: normal_cfm = value; break;
                case Joint.Param.StopERP: stop_erp = value; break;
                case Joint.Param.StopCFM: stop_cfm = value; break;
                case Joint.Param.SuspensionERP: suspension_erp = value; break;
                case Joint.Param.SuspensionCFM: suspension_cfm = value; break;
                case Joint.Param.SuspensionPreload: suspension_preload = value; break;
            }
        }

        public float get(Joint.Param p) {
            switch (p) {
                case Joint.Param.LoStop: return lostop;
                case Joint.Param.HiStop: return histop;
                case Joint.Param.Vel: return vel;
                case Joint.Param.FMax: return fmax;
                case Joint.Param.FudgeFactor: return fudge_factor;
                case Joint.Param.Bounce: return bounce;
                case Joint.Param.CFM: return normal_cfm;
                case Joint.Param.StopERP: return stop_erp;
                case Joint.Param.StopCFM: return stop_cfm;
                case Joint.Param.SuspensionERP: return suspension_erp;
                case Joint.Param.SuspensionCFM: return suspension_cfm;
                case Joint.Param.SuspensionPreload: return suspension_preload;
            }
            // Parameters the switch does not handle read as 0.
            return 0;
        }

        /// limit = 1 at/below lostop, 2 at/above histop, 0 free; limit_err = distance past the stop.
        public bool testRotationalLimit(float angle) {
            // Example: with lostop = -0.5, an angle of -0.7 gives limit = 1 and limit_err = -0.2;
            // with histop = 1, an angle of 1.3 gives limit = 2 and limit_err = 0.3. The low stop
            // is tested first, so an angle equal to both stops reads as the low stop.
            if (angle <= lostop) {
                limit = 1;
                limit_err = angle - lostop;
                return true;
            }
            if (angle >= histop) {
                limit = 2;
                limit_err = angle - histop;
                return true;
            }
            // limit_err keeps its old value here; addLimot reads it only when limit is nonzero.
            limit = 0;
            return false;
        }

        /// <summary>
        /// Positions go through the same stop test as angles.
        /// </summary>
        public bool testLinearLimit(float pos) {
            return testRotationalLimit(pos);
        }

        /// Adds the motor/limit row for axis ax (world frame) at J[info + row]; returns the number of rows used (0 or 1).
        public int addLimot(Joint joint, Constraint[] J, int info, int row, ref dVector3 ax, bool rotational) {
            // No row is produced unless the axis is powered or at a stop; the joint's getInfo1
            // must count a row under the same condition, or the row counts disagree.
            bool powered = fmax > 0;
            if (!powered && limit == 0)
                return 0;
            int r = info + row;
            Body b0 = joint.node0.body, b1 = joint.node1.body;
            dVector3 ltd = new dVector3();
            if (rotational) {
                // Only angular terms are set, so the row measures (w1 - w2).ax; with no second
                // body, the row acts against the static world.
                J[r].J1a = ax;
                if (b1 != null)
                    J[r].J2a = -ax;
            }
            else {
                J[r].J1l = ax;
                if (b1 != null) {
                    // torque pair keeping the force on the line through the midpoint of the two bodies
                    dVector3 c = b1.p.posr.pos - b0.p.posr.pos;
                    ltd = 0.5f * dVector3.Cross(ref c, ref ax);
                    J[r].J1a = ltd;
                    J[r].J2a = ltd;
                    J[r].J2l = -ax;
                }
            }
            // Equal stops lock the axis: the motor is skipped and the row becomes two-sided.
            bool locked = limit != 0 && lostop == histop;
            if (powered && !locked) {
                J[r].cfm = normal_cfm;
                if (limit == 0) {
                    // Free motor row: drive the joint speed toward vel, using at most fmax either
                    // way.
                    J[r].c = vel;
                    J[r].lo = -fmax;
                    J[r].hi = fmax;
                    return 1;
                }
                // at a stop: the motor pushes with fmax (into the stop when vel = 0; scaled by the fudge factor when pulling away)
                float fm = vel > 0 || (vel == 0 && limit == 2) ? fmax : -fmax;
                // Example: at the low stop with vel = 2, fmax = 10 and fudge 0.5, fm is 10, scaled
                // to 5 because the motor pulls away from the stop. At the high stop with vel = 0,
                // fm is 10, pressing into the stop at full strength.
                if ((limit == 1 && vel > 0) || (limit == 2 && vel < 0))
                    fm *= fudge_factor;
                // The row below is taken by the limit, so the motor acts as an explicit force or
                // torque on body 1 and the opposite on body 2.
                dVector3 f = fm * ax;
                if (rotational) {
                    b0.AddTorque(f);
                    if (b1 != null)
                        b1.AddTorque(-f);
                }
                else {
                    b0.AddForce(f);
                    if (b1 != null) {
                        b1.AddForce(-f);
                        b0.AddTorque(fm * ltd);
                        b1.AddTorque(fm * ltd);
                    }
                }
            }
            // limit row
            float k = Constraint.fps * stop_erp;
            J[r].c = -k * limit_err;
            J[r].cfm = stop_cfm;
            if (locked) {
                J[r].lo = -OdeMath.dInfinity;
                J[r].hi = OdeMath.dInfinity;
            }
            else {
                // At the low stop the row may only push the angle up (impulse from 0 to infinity);
                // at the high stop it may only push down.
                if (limit == 1) {
                    J[r].lo = 0;
                    J[r].hi = OdeMath.dInfinity;
                }
                else {
                    J[r].lo = -OdeMath.dInfinity;
                    J[r].hi = 0;
                }
                if (bounce > 0) {
                    // current joint speed along the axis; bounce back a fraction of the approach speed
                    float v = rotational ? OdeMath.dDOT(ref ax, b0.avel) : OdeMath.dDOT(ref ax, b0.lvel);
                    if (b1 != null)
                        v -= rotational ? OdeMath.dDOT(ref ax, b1.avel) : OdeMath.dDOT(ref ax, b1.lvel);
                    // Bounce can only raise the separating target. Example: at the low stop, an
                    // approach speed of v = -3 with bounce 0.5 asks for +1.5 if that beats the ERP
                    // correction; the high stop mirrors this, taking the smaller value.
                    if (limit == 1 && v < 0) {
                        float nc = -bounce * v;
                        if (nc > J[r].c) J[r].c = nc;
                    }
                    else if (limit == 2 && v > 0) {
                        float nc = -bounce * v;
                        if (nc < J[r].c) J[r].c = nc;
                    }
                }
            }
            return 1;
        }
    }
}
