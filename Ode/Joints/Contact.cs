/*
 * Contact joint for one touching point. One row stops the bodies moving into each other, with
 * depth correction and optional bounce, and up to two friction rows follow whose forces are
 * bounded by the friction coefficients. getInfo1 and getInfo2 both take the coefficients from
 * frictionCoefficients, so the row count matches the rows written. The normal row goes at info,
 * and the friction rows follow it without gaps.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode.Joints
{
    public struct SurfaceParameters
    {
        /// <summary>
        /// Flag bits are combined in mode; Approx1 is ApproxMue1 and ApproxMue2 together.
        /// </summary>
        public enum Mode { Mu2 = 0x001, FDir1 = 0x002, Bounce = 0x004, SoftERP = 0x008, SoftCFM = 0x010, Motion1 = 0x020, Motion2 = 0x040, Slip1 = 0x080, Slip2 = 0x100, ApproxMue1 = 0x1000, ApproxMue2 = 0x2000, Approx1 = 0x3000 }
        public Mode mode;
        public float mu, mu2, bounce, bounce_vel, soft_erp, soft_cfm, motion1, motion2, slip1, slip2;
    }

    /// Contact joint: a non-penetration row along contactGeom.normal (which points into g1 = body 0) and up to two friction rows.
    public class Contact : Joint
    {
        public Contact(World world, JointGroup group) : base(world, group) { init(); }   // created by JointGroup.GetNewContact()
        public ContactGeom contactGeom;

        internal override void init() {
            type = Type.Contact;
        }

        void frictionCoefficients(out float mu1, out float mu2) {
            SurfaceParameters s = contactGeom.info.surface;
            // Negative coefficients count as zero, and without the Mu2 flag both directions use
            // mu.
            mu1 = s.mu < 0 ? 0 : s.mu;
            mu2 = (s.mode & SurfaceParameters.Mode.Mu2) != 0 ? (s.mu2 < 0 ? 0 : s.mu2) : mu1;
        }

        internal override void getInfo1(ref Info1 info) {
            float mu1, mu2;
            frictionCoefficients(out mu1, out mu2);
            // Example: mu 0.5 without Mu2 gives 3 rows, while mu 0 gives only the normal row.
            info.m = 1 + (mu1 > 0 ? 1 : 0) + (mu2 > 0 ? 1 : 0);
        }

        // rows along direction d through the contact point: J1 = (d, c1 x d), J2 = -(d, c2 x d)
        void setRow(ref Constraint row, ref dVector3 d, ref dVector3 c1, ref dVector3 c2, Body b1) {
            row.J1l = d;
            row.J1a = dVector3.Cross(ref c1, ref d);
            if (b1 != null) {
                row.J2l = -d;
                row.J2a = -dVector3.Cross(ref c2, ref d);
            }
        }

        internal override void getInfo2(Constraint[] J, int info) {
            SurfaceParameters s = contactGeom.info.surface;
            ContactParameters cp = world.contactp;
            Body b0 = node0.body, b1 = node1.body;
            dVector3 n = contactGeom.normal;
            // Attach swapped the bodies, so the normal must flip to keep pointing into body 0.
            if (reversed)
                n = -n;
            dVector3 c1 = contactGeom.pos - b0.p.posr.pos, c2 = new dVector3();
            if (b1 != null)
                c2 = contactGeom.pos - b1.p.posr.pos;

            // normal row: pushes the bodies apart only
            setRow(ref J[info], ref n, ref c1, ref c2, b1);
            float erp = (s.mode & SurfaceParameters.Mode.SoftERP) != 0 ? s.soft_erp : cp.erp;
            // Depth up to min_depth is tolerated and only the excess is corrected, capped at
            // max_vel; fps 100, erp 0.2, depth 0.011 and min_depth 0.001 give c = 100*0.2*0.01 =
            // 0.2.
            float depth = contactGeom.depth - cp.min_depth;
            if (depth < 0)
                depth = 0;
            float c = Constraint.fps * erp * depth;
            if (c > cp.max_vel)
                c = cp.max_vel;
            if ((s.mode & SurfaceParameters.Mode.Bounce) != 0 && s.bounce > 0) {
                // relative normal speed J*v (negative while approaching)
                float vn = OdeMath.dDOT(ref J[info].J1l, b0.lvel) + OdeMath.dDOT(ref J[info].J1a, b0.avel);
                if (b1 != null)
                    vn += OdeMath.dDOT(ref J[info].J2l, b1.lvel) + OdeMath.dDOT(ref J[info].J2a, b1.avel);
                // Bounce replaces the correction only when the approach is faster than bounce_vel
                // and the rebound is larger: vn -2 with bounce 0.5 gives c = 1.
                if (vn < -s.bounce_vel && -s.bounce * vn > c)
                    c = -s.bounce * vn;
            }
            J[info].c = c;
            J[info].cfm = (s.mode & SurfaceParameters.Mode.SoftCFM) != 0 ? s.soft_cfm : cp.cfm;
            // With lo 0 and hi infinite, the normal force can push but never pull.
            J[info].lo = 0;
            J[info].hi = OdeMath.dInfinity;

            float mu1, mu2;
            frictionCoefficients(out mu1, out mu2);
            // This matches getInfo1, which counted only the normal row in this case.
            if (mu1 <= 0 && mu2 <= 0)
                return;
            dVector3 t1, t2;
            if ((s.mode & SurfaceParameters.Mode.FDir1) != 0) {
                t1 = contactGeom.info.fdir1;
                // With FDir1 the first friction direction is given, and the second is normal x
                // fdir1.
                t2 = dVector3.Cross(ref n, ref t1);
            }
            else
                OdeMath.dPlaneSpace(ref n, out t1, out t2);

            int r = info + 1;
            if (mu1 > 0) {
                setRow(ref J[r], ref t1, ref c1, ref c2, b1);
                if ((s.mode & SurfaceParameters.Mode.Motion1) != 0)
                    J[r].c = s.motion1;
                J[r].lo = -mu1;
                J[r].hi = mu1;
                if ((s.mode & SurfaceParameters.Mode.ApproxMue1) != 0)
                    J[r].findex = 0;
                r++;
            }
            // When mu1 is zero, r is still info+1 here, so this row takes the first friction slot.
            if (mu2 > 0) {
                setRow(ref J[r], ref t2, ref c1, ref c2, b1);
                if ((s.mode & SurfaceParameters.Mode.Motion2) != 0)
                    J[r].c = s.motion2;
                J[r].lo = -mu2;
                J[r].hi = mu2;
                if ((s.mode & SurfaceParameters.Mode.ApproxMue2) != 0)
                    J[r].findex = 0;
            }
        }
    }
}
