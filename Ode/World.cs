/*
 * Advances a rigid-body world by one step with an iterative constraint solver. QuickStep gathers
 * the enabled bodies, recording each one's index in its tag. It then gathers the active joints and
 * those contacts in the registered groups that belong to this world, and asks each joint for its
 * constraint rows. It solves for the row multipliers by projected Gauss-Seidel, updates velocities
 * and positions, runs the auto-disable test and clears the accumulated forces. Friction rows take
 * their bounds from the multiplier of the row that findex points to. Bodies of other worlds and
 * disabled bodies count as static and are never moved.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Ode.Joints;

namespace Ode
{
    public class ContactParameters { public float max_vel, min_depth, erp, cfm; }


    public class World
    {
        /// <summary>
        /// Defaults: auto-disable after 10 idle steps and 0 s below a speed of 0.01 (stored
        /// squared), and global and contact ERP 0.2 and CFM 1e-5. Gravity stays zero until set.
        /// </summary>
        public World(ThreadVariables threadVariables) {
            bodies = new List<Body>();
            joints = new List<Joint>();
            contactGroups = new List<JointGroup>();
            adis.idle_steps = 10;
            adis.idle_time = 0;
            adis.average_samples = 1;
            adis.linear_average_threshold = 0.01f * 0.01f;
            adis.angular_average_threshold = 0.01f * 0.01f;
            erp = 0.2f;
            cfm = 1e-5f;
            contactp = new ContactParameters { max_vel = OdeMath.dInfinity, min_depth = 0, erp = 0.2f, cfm = 1e-5f };
        }
        public List<Body> bodies;
        public List<Ode.Joints.Joint> joints;
        internal List<JointGroup> contactGroups;     // groups whose active contacts were given to this world (Contact.World = ...)
        internal AutoDisable adis;
        bool autoDisable;
        dVector3 gravity;
        float erp, cfm;

        public bool IsAutoDisableEnabled { get { return autoDisable; } set { autoDisable = value; } }
        /// <summary>
        /// Values below 1 are raised to 1.
        /// </summary>
        public uint AutoDisableAverageSamplesCount { get { return adis.average_samples; } set { adis.average_samples = value < 1 ? 1 : value; } }
        public dVector3 Gravity { get { return gravity; } set { gravity = value; } }
        public float ERP { get { return erp; } set { erp = value; } }
        public float CFM { get { return cfm; } set { cfm = value; } }
        public ContactParameters contactp;

        const int iterations = 20;
        const float sor_w = 1.3f;      // over-relaxation

        // solver scratch (per world: worlds step in parallel)
        struct Row
        {
            /// <summary>
            /// b0 and b1 are indices into abody, or -1 for a static side. findex is the absolute
            /// row whose multiplier bounds this one, or -1.
            /// </summary>
            public int b0, b1, findex;
            /// <summary>
            /// Ad is sor_w over the row's diagonal. rhs and cfm are already divided by the step
            /// size.
            /// </summary>
            public float rhs, cfm, Ad, lambda, lo, hi;
            public dVector3 iM1l, iM1a, iM2l, iM2a;     // M^-1 J^T for each body
        }
        /// <summary>
        /// Starting capacities; grow enlarges them as a step needs.
        /// </summary>
        Body[] abody = new Body[16];
        dMatrix[] invIw = new dMatrix[16];
        dVector3[] fcl = new dVector3[16], fca = new dVector3[16];     // M^-1 J^T lambda per body
        Joint[] ajoint = new Joint[64];
        int[] jrows = new int[64];
        Constraint[] J = new Constraint[256];
        Row[] rows = new Row[256];

        static void grow<T>(ref T[] a, int n) {
            // Grows to at least n, doubling otherwise: length 16 needing 17 becomes 32.
            if (a.Length < n)
                Array.Resize(ref a, Math.Max(n, 2 * a.Length));
        }

        // r = R * I * R^T (rotation part)
        static void rotateInertia(ref dMatrix R, ref dMatrix I, out dMatrix r) {
            // t = R * I; the loop then multiplies by R transposed by reading R by rows.
            dMatrix t = new dMatrix();
            OdeMath.dMULTIPLY0_333(ref t, ref R, ref I);
            r = new dMatrix();
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    r[i, j] = t[i, 0] * R[j, 0] + t[i, 1] * R[j, 1] + t[i, 2] * R[j, 2];
        }

        /// <summary>
        /// nj counts active joints and m their total constraint rows. Both are rebuilt by each
        /// QuickStep.
        /// </summary>
        int nj, m;

        // index in abody of an enabled body of this world, else -1 (static)
        int bodyIndex(Body b) {
            // tag is valid only for the current step, after QuickStep has reset and reassigned it.
            return b != null && b.world == this ? b.tag : -1;
        }

        void addJoint(Joint j) {
            // A joint with no enabled body of this world on either side, or with no rows, adds
            // nothing.
            if (!j.enabled || (bodyIndex(j.node0.body) < 0 && bodyIndex(j.node1.body) < 0))
                return;
            Joint.Info1 info = new Joint.Info1();
            j.getInfo1(ref info);
            if (info.m <= 0)
                return;
            grow(ref ajoint, nj + 1);
            grow(ref jrows, nj + 1);
            ajoint[nj] = j;
            jrows[nj] = info.m;
            nj++;
            m += info.m;
        }

        public void QuickStep(float stepSize) {
            // fps is the inverse step: h = 1/120 gives 120.
            float h = stepSize, fps = 1 / h;
            Constraint.fps = fps;

            // active bodies: the enabled ones (disabled bodies act as static)
            int nb = 0;
            for (int i = 0; i < bodies.Count; i++) {
                Body b = bodies[i];
                // Reset first, so a body disabled since the last step reads as static.
                b.tag = -1;
                if (!b.IsEnabled)
                    continue;
                grow(ref abody, nb + 1);
                b.tag = nb;
                abody[nb++] = b;
            }
            grow(ref invIw, nb);
            grow(ref fcl, nb);
            grow(ref fca, nb);
            for (int i = 0; i < nb; i++) {
                Body b = abody[i];
                // World-frame inverse inertia, reused for every row and for the final velocity
                // update.
                rotateInertia(ref b.p.posr, ref b.invI, out invIw[i]);
                if (b.IsGravityEnabled)
                    b.facc += b.mass.mass * gravity;
                // gyroscopic torque: -w x (I w), I in world frame
                dVector3 wl, iw, iww;
                // The angular velocity is taken into the body frame, multiplied by the body
                // inertia, turned back to world frame and crossed with the velocity.
                OdeMath.dMULTIPLY1_331(out wl, ref b.p.posr, ref b.avel);
                OdeMath.dMULTIPLY0_331(out iw, ref b.mass.I, ref wl);
                OdeMath.dMULTIPLY0_331(out iww, ref b.p.posr, ref iw);
                b.tacc -= dVector3.Cross(ref b.avel, ref iww);
                fcl[i] = new dVector3();
                fca[i] = new dVector3();
            }

            // active joints: enabled permanent joints and this step's contacts touching an enabled body
            nj = 0;
            m = 0;
            for (int i = 0; i < joints.Count; i++)
                addJoint(joints[i]);
            // Only the first Cur contacts of each group are live, and only those assigned to this
            // world join.
            for (int g = 0; g < contactGroups.Count; g++) {
                JointGroup group = contactGroups[g];
                for (int i = 0; i < group.Cur; i++)
                    if (group.contacts[i].world == this)
                        addJoint(group.contacts[i]);
            }

            // Jacobian rows
            grow(ref J, m);
            grow(ref rows, m);
            // ofs is the first row of joint k, the running sum of the earlier joints' row counts.
            for (int k = 0, ofs = 0; k < nj; ofs += jrows[k], k++) {
                Joint j = ajoint[k];
                int end = ofs + jrows[k];
                for (int r = ofs; r < end; r++) {
                    // Each row starts unbounded, unlinked and with the joint's cfm; getInfo2 then
                    // fills in what it needs.
                    J[r] = new Constraint();
                    J[r].cfm = j.cfm;
                    J[r].lo = -OdeMath.dInfinity;
                    J[r].hi = OdeMath.dInfinity;
                    J[r].findex = -1;
                }
                j.getInfo2(J, ofs);
                int i0 = bodyIndex(j.node0.body), i1 = bodyIndex(j.node1.body);
                for (int r = ofs; r < end; r++) {
                    rows[r].b0 = i0;
                    rows[r].b1 = i1;
                    // Turns a joint-local findex into an absolute one: a joint at ofs 6 whose row
                    // points to 0 links to row 6.
                    rows[r].findex = J[r].findex >= 0 ? J[r].findex + ofs : -1;
                }
            }

            // unconstrained accelerations + v/h, per body (forces are final: getInfo2 may add motor forces)
            for (int i = 0; i < nb; i++) {
                Body b = abody[i];
                dVector3 ia;
                OdeMath.dMULTIPLY0_331(out ia, ref invIw[i], ref b.tacc);
                // The constraint force fields are reused as scratch for v/h + M^-1 f and are
                // overwritten with the real forces after solving.
                b.cforcel = b.lvel * fps + b.invMass * b.facc;      // temporarily holds v/h + M^-1 f_ext
                b.cforcea = b.avel * fps + ia;
            }

            // row setup: rhs = c/h - J (v/h + M^-1 f_ext), diagonal of J M^-1 J^T + cfm/h
            for (int r = 0; r < m; r++) {
                ref Row R = ref rows[r];
                ref Constraint C = ref J[r];
                // diag collects cfm/h plus J M^-1 J^T, and rhs collects c/h minus J times the
                // scratch value, one side at a time.
                float diag = C.cfm * fps, rhs = C.c * fps;
                R.iM1l = R.iM1a = R.iM2l = R.iM2a = new dVector3();
                if (R.b0 >= 0) {
                    Body b = abody[R.b0];
                    R.iM1l = b.invMass * C.J1l;
                    OdeMath.dMULTIPLY0_331(out R.iM1a, ref invIw[R.b0], ref C.J1a);
                    diag += OdeMath.dDOT(ref C.J1l, ref R.iM1l) + OdeMath.dDOT(ref C.J1a, ref R.iM1a);
                    rhs -= OdeMath.dDOT(ref C.J1l, ref b.cforcel) + OdeMath.dDOT(ref C.J1a, ref b.cforcea);
                }
                if (R.b1 >= 0) {
                    Body b = abody[R.b1];
                    R.iM2l = b.invMass * C.J2l;
                    OdeMath.dMULTIPLY0_331(out R.iM2a, ref invIw[R.b1], ref C.J2a);
                    diag += OdeMath.dDOT(ref C.J2l, ref R.iM2l) + OdeMath.dDOT(ref C.J2a, ref R.iM2a);
                    rhs -= OdeMath.dDOT(ref C.J2l, ref b.cforcel) + OdeMath.dDOT(ref C.J2a, ref b.cforcea);
                }
                R.cfm = C.cfm * fps;
                // A zero diagonal gives Ad 0, so the row's update step is zero before clamping.
                R.Ad = diag > 0 ? sor_w / diag : 0;
                R.rhs = rhs;
                R.lo = C.lo;
                R.hi = C.hi;
                R.lambda = 0;
            }

            // projected Gauss-Seidel with over-relaxation
            for (int it = 0; it < iterations; it++) {
                for (int r = 0; r < m; r++) {
                    ref Row R = ref rows[r];
                    ref Constraint C = ref J[r];
                    // Residual of the row: rhs minus its cfm term minus J times the current M^-1
                    // J^T lambda of its bodies.
                    float delta = R.rhs - R.lambda * R.cfm;
                    if (R.b0 >= 0)
                        delta -= OdeMath.dDOT(ref C.J1l, ref fcl[R.b0]) + OdeMath.dDOT(ref C.J1a, ref fca[R.b0]);
                    if (R.b1 >= 0)
                        delta -= OdeMath.dDOT(ref C.J2l, ref fcl[R.b1]) + OdeMath.dDOT(ref C.J2a, ref fca[R.b1]);
                    delta *= R.Ad;
                    float lo = R.lo, hi = R.hi;
                    // Linked rows scale their bounds by the linked multiplier's size. Bounds of
                    // ±0.8 with a normal multiplier of 50 become ±40.
                    if (R.findex >= 0) {
                        float f = Math.Abs(rows[R.findex].lambda);
                        lo *= f;
                        hi *= f;
                    }
                    float l = R.lambda + delta;
                    if (l < lo)
                        l = lo;
                    else if (l > hi)
                        l = hi;
                    // Only the clamped change is applied, which keeps fcl and fca equal to M^-1
                    // J^T lambda.
                    delta = l - R.lambda;
                    R.lambda = l;
                    if (R.b0 >= 0) {
                        fcl[R.b0] += delta * R.iM1l;
                        fca[R.b0] += delta * R.iM1a;
                    }
                    if (R.b1 >= 0) {
                        fcl[R.b1] += delta * R.iM2l;
                        fca[R.b1] += delta * R.iM2a;
                    }
                }
            }

            // total force on each body: f_ext + J^T lambda (Body.Force / Torque)
            for (int i = 0; i < nb; i++) {
                // Force and torque reported after the step are the external ones plus J^T lambda.
                abody[i].cforcel = abody[i].facc;
                abody[i].cforcea = abody[i].tacc;
            }
            for (int r = 0; r < m; r++) {
                ref Row R = ref rows[r];
                if (R.b0 >= 0) {
                    abody[R.b0].cforcel += R.lambda * J[r].J1l;
                    abody[R.b0].cforcea += R.lambda * J[r].J1a;
                }
                if (R.b1 >= 0) {
                    abody[R.b1].cforcel += R.lambda * J[r].J2l;
                    abody[R.b1].cforcea += R.lambda * J[r].J2a;
                }
            }

            // new velocities, then integrate positions
            for (int i = 0; i < nb; i++) {
                Body b = abody[i];
                dVector3 ia;
                OdeMath.dMULTIPLY0_331(out ia, ref invIw[i], ref b.tacc);
                // Uses the external force before it is cleared below, plus the solved constraint
                // acceleration.
                b.lvel += h * (b.invMass * b.facc + fcl[i]);
                b.avel += h * (ia + fca[i]);
                b.Step(h);
                // Bodies are tested only with their AutoDisable flag set, against their own adis
                // settings.
                if ((b.flags & Body.Flags.AutoDisable) != 0)
                    autoDisableTest(b, h);
            }
            // Clears every body, disabled ones too, so forces never carry into the next step.
            for (int i = 0; i < bodies.Count; i++) {
                bodies[i].facc.SetZero();
                bodies[i].tacc.SetZero();
            }
        }

        static void autoDisableTest(Body b, float h) {
            // Any motion above a threshold restarts both countdowns. With 10 steps and 0 s, the
            // eleventh quiet step in a row disables the body and zeroes its velocities.
            if (b.average_lvel.LengthSquared() > b.adis.linear_average_threshold ||
                b.average_avel.LengthSquared() > b.adis.angular_average_threshold) {
                b.adis_stepsleft = b.adis.idle_steps;
                b.adis_timeleft = b.adis.idle_time;
                return;
            }
            b.adis_stepsleft--;
            b.adis_timeleft -= h;
            if (b.adis_stepsleft < 0 && b.adis_timeleft < 0) {
                b.IsEnabled = false;
                b.lvel.SetZero();
                b.avel.SetZero();
            }
        }
    }

    /// <summary>
    /// Both thresholds are compared with squared speeds.
    /// </summary>
    public struct AutoDisable
    {
        public int idle_steps;
        public float idle_time;
        public uint average_samples;
        public float linear_average_threshold;
        public float angular_average_threshold;
    }
}
