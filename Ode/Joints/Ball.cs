/*
 * Ball joint that keeps one point of body 1 coincident with one point of body 2, or with a fixed
 * world point when there is no body 2. SetAnchor turns a world point into per-body local anchors.
 * Each step, getAnchors re-expresses those anchors in world axes together with the gap between
 * them, and setLinearRow turns that gap into one velocity row per world axis. Hinge and Hinge2
 * reuse these static helpers for their own anchor rows. Attach must come before SetAnchor, since
 * the conversion reads body 0's pose.
 */
using System;

namespace Ode.Joints {
    public class Ball : Joint {
        private dVector3 anchor1 = new dVector3();     // in body 1's frame
        private dVector3 anchor2 = new dVector3();     // in body 2's frame (world point without body 2)
        //========================================================================
        // Ball
        // 3 DOF: keeps one point of each body together
        //========================================================================
        public Ball(World world, JointGroup group) : base(world, group) {
            init();
        }

        internal override void init() {
            anchor1.SetZero();
            anchor2.SetZero();
            type=Type.Ball;
        }

        /// <summary>
        /// Stores the anchor relative to the bodies' current poses, so afterwards it moves with
        /// them.
        /// </summary>
        public void SetAnchor(dVector3 anchor) {
            setAnchors(this, ref anchor, ref anchor1, ref anchor2);
        }

        public dVector3 GetAnchor() {
            dVector3 a;
            // Rotates the local anchor into world axes, then adds body 1's position to get the
            // world point.
            OdeMath.dMULTIPLY0_331(out a, ref node0.body.p.posr, ref anchor1);
            return a+node0.body.p.posr.pos;
        }

        public dVector3 GetAnchor2() {
            // Without body 2, anchor2 already holds the world point.
            if(node1.body==null)
                return anchor2;
            dVector3 a;
            OdeMath.dMULTIPLY0_331(out a, ref node1.body.p.posr, ref anchor2);
            return a+node1.body.p.posr.pos;
        }

        internal override void getInfo1(ref Joint.Info1 info) {
            // Three rows, one per world axis, remove all relative translation at the anchor.
            info.m=3;
        }

        internal override void getInfo2(Constraint[] J, int info) {
            dVector3 a1, a2, err;
            getAnchors(this, ref anchor1, ref anchor2, out a1, out a2, out err);
            setLinearRow(this, ref J[info], ref a1, ref a2, ref err, dVector3.UnitX, erp, cfm);
            setLinearRow(this, ref J[info+1], ref a1, ref a2, ref err, dVector3.UnitY, erp, cfm);
            setLinearRow(this, ref J[info+2], ref a1, ref a2, ref err, dVector3.UnitZ, erp, cfm);
        }

        // world point -> anchor1 in body 1's frame, anchor2 in body 2's frame (or the world point)
        internal static void setAnchors(Joint j, ref dVector3 anchor, ref dVector3 anchor1, ref dVector3 anchor2) {
            dVector3 d = anchor-j.node0.body.p.posr.pos;
            // Rotates the offset by the transpose of body 1's rotation, taking it from world axes
            // into body 1's frame.
            OdeMath.dMULTIPLY1_331(out anchor1, ref j.node0.body.p.posr, ref d);
            setAnchor2(j, ref anchor, ref anchor2);
        }

        internal static void setAnchor2(Joint j, ref dVector3 anchor, ref dVector3 anchor2) {
            if(j.node1.body!=null) {
                dVector3 d = anchor-j.node1.body.p.posr.pos;
                OdeMath.dMULTIPLY1_331(out anchor2, ref j.node1.body.p.posr, ref d);
            }
            else
                anchor2=anchor;
        }

        // a1, a2: anchors relative to the body centres in world axes; err = anchor 2 - anchor 1 (world)
        internal static void getAnchors(Joint j, ref dVector3 anchor1, ref dVector3 anchor2, out dVector3 a1, out dVector3 a2, out dVector3 err) {
            Body b0 = j.node0.body, b1 = j.node1.body;
            OdeMath.dMULTIPLY0_331(out a1, ref b0.p.posr, ref anchor1);
            if(b1!=null) {
                OdeMath.dMULTIPLY0_331(out a2, ref b1.p.posr, ref anchor2);
                err=b1.p.posr.pos+a2-b0.p.posr.pos-a1;
            }
            else {
                a2=new dVector3();
                err=anchor2-b0.p.posr.pos-a1;
            }
        }

        // one row keeping the anchors together along the world unit vector e
        internal static void setLinearRow(Joint j, ref Constraint row, ref dVector3 a1, ref dVector3 a2, ref dVector3 err, dVector3 e, float erp, float cfm) {
            row.J1l=e;
            OdeMath.dCROSS(out row.J1a, ref a1, ref e);
            // J2 is left untouched when there is no body 2, since a world point has no velocity to
            // couple.
            if(j.node1.body!=null) {
                row.J2l=-e;
                OdeMath.dCROSS(out row.J2a, ref e, ref a2);
            }
            // Worked: fps 100, erp 0.2 and an err of 0.05 along e give c = 100*0.2*0.05 = 1, a
            // velocity that closes a fifth of the gap in one step.
            row.c=Constraint.fps*erp*OdeMath.dDOT(ref e, ref err);
            row.cfm=cfm;
        }
    }
}
