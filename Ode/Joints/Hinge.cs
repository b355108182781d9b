/*
 * Hinge joint with three parts. The Ball anchor rows keep the pivot together, two angular rows
 * keep body 1's axis lined up with body 2's, and an optional sixth row applies the angle limit or
 * motor through JointLimitMotor. getInfo1 decides between five and six rows from the current
 * angle, and getInfo2 fills them in the same order. SetAxis records qrel, the relative orientation
 * that defines angle zero, so it must follow Attach.
 */
using System;

namespace Ode.Joints {
    public class Hinge : Joint {
        private dVector3 anchor1 = new dVector3(), anchor2 = new dVector3();
        private dVector3 axis1 = new dVector3();       // in body 1's frame
        private dVector3 axis2 = new dVector3();       // in body 2's frame (world without body 2)
        private dQuaternion qrel = new dQuaternion();  // q1^-1 * q2 when the axis was set: zero angle
        private JointLimitMotor limot = new JointLimitMotor();
        //========================================================================
        // Hinge
        // 1 DOF: rotation about the axis; limit/motor on the hinge angle
        //========================================================================
        public Hinge(World world, JointGroup group) : base(world, group) {
            init();
        }

        internal override void init() {
            anchor1.SetZero();
            anchor2.SetZero();
            axis1=dVector3.UnitX;
            axis2=dVector3.UnitX;
            qrel.SetIdentity();
            limot.init(world);
            type=Type.Hinge;
        }

        public void SetAnchor(dVector3 anchor) {
            Ball.setAnchors(this, ref anchor, ref anchor1, ref anchor2);
        }

        public void SetAnchor2(dVector3 anchor2) {
            // Only the body-2 anchor moves; body 1's local anchor keeps its value.
            Ball.setAnchor2(this, ref anchor2, ref this.anchor2);
        }

        public void SetAxis(dVector3 axis) {
            // Normalised so the stored local axes are unit vectors.
            OdeMath.dNormalize3(ref axis);
            OdeMath.dMULTIPLY1_331(out axis1, ref node0.body.p.posr, ref axis);
            if(node1.body!=null) {
                OdeMath.dMULTIPLY1_331(out axis2, ref node1.body.p.posr, ref axis);
                OdeMath.dQMultiply1(out qrel, ref node0.body.q, ref node1.body.q);
            }
            else {
                axis2=axis;
                qrel=dQuaternion.Transpose(node0.body.q);
            }
        }

        public void SetStop(float lo, float hi) {
            limot.lostop=lo;
            limot.histop=hi;
        }

        public override void SetParam(Param parameter, float value) {
            // The high byte picks the axis group: HiStop4 (0x301) gives group 3 with low byte 1,
            // which is HiStop. Groups 1 and 2 are ignored.
            int group = (int)parameter>>8;
            if(group==0||group==3)
                limot.set(parameter&(Param)0xff, value);
        }

        // rotation of body 1 relative to body 2 about the axis since SetAxis (grows with (w1 - w2).axis)
        internal float getAngle() {
            dQuaternion t, dq;
            if(node1.body!=null) {
                OdeMath.dQMultiply2(out t, ref qrel, ref node1.body.q);
                OdeMath.dQMultiply0(out dq, ref t, ref node0.body.q);
            }
            else
                OdeMath.dQMultiply0(out dq, ref qrel, ref node0.body.q);
            float s = dq.X*axis1.X+dq.Y*axis1.Y+dq.Z*axis1.Z;
            // q and -q are the same rotation, so making W non-negative keeps the angle within
            // -pi..pi.
            if(dq.W<0) {
                s=-s;
                dq.W=-dq.W;
            }
            // Worked: a turn of 0.5 rad about the axis gives s = sin 0.25 and W = cos 0.25, and
            // 2*atan2 returns 0.5.
            return 2f*OdeMath.dAtan2(s, dq.W);
        }

        internal override void getInfo1(ref Joint.Info1 info) {
            info.m=5;
            // A sixth row is added when testRotationalLimit reports a stop or fmax is positive.
            if(limot.testRotationalLimit(getAngle())||limot.fmax>0)
                info.m=6;
        }

        internal override void getInfo2(Constraint[] J, int info) {
            dVector3 a1, a2, err;
            Ball.getAnchors(this, ref anchor1, ref anchor2, out a1, out a2, out err);
            Ball.setLinearRow(this, ref J[info], ref a1, ref a2, ref err, dVector3.UnitX, erp, cfm);
            Ball.setLinearRow(this, ref J[info+1], ref a1, ref a2, ref err, dVector3.UnitY, erp, cfm);
            Ball.setLinearRow(this, ref J[info+2], ref a1, ref a2, ref err, dVector3.UnitZ, erp, cfm);

            // 2 rows turning body 1's axis onto body 2's: u = ax1 x ax2 is the rotation still missing
            dVector3 ax1, ax2, p, q, u;
            OdeMath.dMULTIPLY0_331(out ax1, ref node0.body.p.posr, ref axis1);
            if(node1.body!=null)
                OdeMath.dMULTIPLY0_331(out ax2, ref node1.body.p.posr, ref axis2);
            else
                ax2=axis2;
            // p and q are perpendicular to ax1; the rows hold the relative angular velocity along
            // them at zero, which leaves spin about ax1 free.
            OdeMath.dPlaneSpace(ref ax1, out p, out q);
            OdeMath.dCROSS(out u, ref ax1, ref ax2);
            float k = Constraint.fps*erp;
            J[info+3].J1a=p;
            J[info+4].J1a=q;
            if(node1.body!=null) {
                J[info+3].J2a=-p;
                J[info+4].J2a=-q;
            }
            // u has a length equal to the sine of the misalignment, so a 0.1 rad tilt drives about
            // fps*erp*0.0998 of correction, split along p and q.
            J[info+3].c=k*OdeMath.dDOT(ref u, ref p);
            J[info+4].c=k*OdeMath.dDOT(ref u, ref q);
            J[info+3].cfm=J[info+4].cfm=cfm;

            // Row 5 is the slot after the three linear rows and the two angular rows.
            limot.addLimot(this, J, info, 5, ref ax1, true);
        }
    }
}
