using System;
using Microsoft.Xna.Framework;

namespace Ode.Joints {
    public class AMotor : Joint {
        public enum Mode { User = 0, Euler = 1 }
        private Mode mode;
        private int num;
        private int[] rel = new int[3];
        private dVector3[] axis = new dVector3[3];     // rel 0: world, 1: body 1's frame, 2: body 2's frame. Euler: axis 0 on body 1, axis 2 on body 2
        private dVector3[] ax = new dVector3[3];       // world axes of the last step or UpdateAxesAndAngles
        private dVector3 angle = new dVector3();
        private JointLimitMotor[] limot = new JointLimitMotor[3];
        private bool drive;                            // SetRotation: body 1 is driven toward qtarget
        private dQuaternion qtarget;
        private float softness;
        //========================================================================
        // AMotor
        // Angular limits and motors on up to 3 axes.
        // User mode: angle i = rotation of body 1 about axis i relative to body 2 (or to the SetRotation target).
        // Euler mode: angles (X, Y, Z) of the rotations about axis 0 (on body 1), axis 1 = axis 0 x axis 2, axis 2 (on body 2)
        // that turn body 1's axes onto body 2's: for the bike (axes X, Z) X = pitch (nose up < 0, wraps at +-pi),
        // Y = roll (leaning toward +X > 0), Z = yaw (clockwise from above > 0). Motors drive (w1 - w2).axis = Vel.
        //========================================================================
        public AMotor(World world, JointGroup group) : base(world, group) {
            init();
        }

        internal override void init() {
            mode=Mode.User;
            num=0;
            for(int i = 0;i<3;i++) {
                rel[i]=0;
                axis[i].SetZero();
                ax[i].SetZero();
                limot[i]=new JointLimitMotor();
                limot[i].init(world);
            }
            angle.SetZero();
            drive=false;
            type=Type.AMotor;
        }

        public void SetNumAxes(int num) {
            // Clamped to 0..3; getInfo1 and getInfo2 loop over this many axes.
            this.num=Math.Max(0, Math.Min(3, num));
        }

        public void SetAxis(int anum, int rel, dVector3 axis) {
            // Out-of-range axis numbers are clamped to 0..2, not rejected.
            anum=Math.Max(0, Math.Min(2, anum));
            // Without a second body there is no body 2 frame, so rel 2 falls back to world axes.
            if(rel==2&&node1.body==null)
                rel=0;
            this.rel[anum]=rel;
            OdeMath.dNormalize3(ref axis);
            // rel 1 and 2 store the axis in that body's local frame, so it turns with the body.
            // rel 1 needs body 1 attached first.
            if(rel==1)
                OdeMath.dMULTIPLY1_331(out this.axis[anum], ref node0.body.p.posr, ref axis);
            else if(rel==2)
                OdeMath.dMULTIPLY1_331(out this.axis[anum], ref node1.body.p.posr, ref axis);
            else
                this.axis[anum]=axis;
        }

        public void SetMode(Mode mode) {
            this.mode=mode;
            // Euler mode always uses all three axes. Calling SetNumAxes afterwards can still
            // change num.
            if(mode==Mode.Euler)
                num=3;
        }

        public void SetStop(float value) { SetStop(value, value); }
        public void SetStop(float lo, float hi) { limot[0].lostop=lo; limot[0].histop=hi; }
        public void SetStop2(float value) { limot[1].lostop=limot[1].histop=value; }
        public void SetStop3(float value) { SetStop3(value, value); }
        public void SetStop3(float lo, float hi) { limot[2].lostop=lo; limot[2].histop=hi; }

        // ERP / CFM (any axis group) are the joint's own, used by SetRotation; group 3 = all axes
        public override void SetParam(Param parameter, float value) {
            // The high byte picks the axis group (0..2; 3 and above means all axes), and the low
            // byte picks the parameter.
            int group = (int)parameter>>8;
            parameter&=(Param)0xff;
            if(parameter==Param.ERP||parameter==Param.CFM)
                base.SetParam(parameter, value);
            else if(group<3)
                limot[group].set(parameter, value);
            else
                for(int i = 0;i<3;i++)
                    limot[i].set(parameter, value);
        }

        public dVector3 GetAngle() {
            return angle;
        }

        public void UpdateAxesAndAngles() {
            computeAxesAndAngles();
        }

        public void SetRotation(Matrix target, float softness) {
            SetRotation(Matrix.Identity, target, softness);
        }

        // drives body 1's world orientation toward target: User mode, axes = the frame's axes, and 3 rows
        // (joint ERP, CFM = softness) bringing the angles to the target to zero
        public void SetRotation(Matrix frame, Matrix target, float softness) {
            dMatrix f = frame, t = target;
            // Euler setup is dropped. drive stays true until init runs again, and SetMode does not
            // clear it.
            mode=Mode.User;
            num=3;
            axis[0]=f.col0;
            axis[1]=f.col1;
            axis[2]=f.col2;
            for(int i = 0;i<3;i++) {
                rel[i]=0;
                OdeMath.dNormalize3(ref axis[i]);
            }
            // The target is normalised so that the relative rotation below comes from a unit
            // quaternion.
            OdeMath.dRtoQ(ref t, out qtarget);
            OdeMath.dNormalize4(ref qtarget);
            this.softness=softness;
            drive=true;
        }

        private void computeAxesAndAngles() {
            Body b0 = node0.body, b1 = node1.body;
            if(mode==Mode.Euler) {
                dVector3 e0, up1, y1, y2;
                OdeMath.dMULTIPLY0_331(out ax[0], ref b0.p.posr, ref axis[0]);
                OdeMath.dMULTIPLY0_331(out up1, ref b0.p.posr, ref axis[2]);      // axis 2 carried by body 1
                if(b1!=null) {
                    OdeMath.dMULTIPLY0_331(out ax[2], ref b1.p.posr, ref axis[2]);
                    OdeMath.dMULTIPLY0_331(out e0, ref b1.p.posr, ref axis[0]);   // axis 0 carried by body 2
                }
                else {
                    ax[2]=axis[2];
                    e0=axis[0];
                }
                OdeMath.dCROSS(out ax[1], ref ax[0], ref ax[2]);
                OdeMath.dNormalize3(ref ax[1]);
                OdeMath.dCROSS(out y1, ref up1, ref ax[0]);
                OdeMath.dCROSS(out y2, ref ax[2], ref e0);
                angle.X=-OdeMath.dAtan2(OdeMath.dDOT(ref ax[2], ref y1), OdeMath.dDOT(ref ax[2], ref up1));
                // The clamp keeps Asin in its domain when rounding pushes the dot product just
                // past +-1.
                angle.Y=-(float)Math.Asin(OdeMath.Clamp(-1, OdeMath.dDOT(ref ax[0], ref ax[2]), 1));
                angle.Z=-OdeMath.dAtan2(OdeMath.dDOT(ref ax[0], ref y2), OdeMath.dDOT(ref ax[0], ref e0));
                return;
            }
            for(int i = 0;i<num;i++) {
                if(rel[i]==1)
                    OdeMath.dMULTIPLY0_331(out ax[i], ref b0.p.posr, ref axis[i]);
                else if(rel[i]==2)
                    OdeMath.dMULTIPLY0_331(out ax[i], ref b1.p.posr, ref axis[i]);
                else
                    ax[i]=axis[i];
            }
            // rotation vector of body 1 relative to the reference orientation, in world axes
            dQuaternion qref = drive ? qtarget : b1!=null ? b1.q : dQuaternion.Identity, e;
            OdeMath.dQMultiply2(out e, ref b0.q, ref qref);
            // q and -q are the same rotation. Flipping to W >= 0 keeps each angle within [-pi, pi]
            // instead of up to 2 pi.
            if(e.W<0) {
                e.W=-e.W; e.X=-e.X; e.Y=-e.Y; e.Z=-e.Z;
            }
            dVector3 v = new dVector3(e.X, e.Y, e.Z);
            float s = v.Length();
            // This scales sin(a/2) up to the angle a. For example, a 90 degree turn gives s = W =
            // 0.707 and a factor of 2*(pi/4)/0.707 = 2.22, so |v| = pi/2. The s > 0 test skips the
            // identity, where the division would be 0/0.
            if(s>0)
                v*=2f*OdeMath.dAtan2(s, e.W)/s;
            // Axes at or beyond num keep angle 0.
            angle.SetZero();
            for(int i = 0;i<num;i++)
                angle[i]=OdeMath.dDOT(ref v, ref ax[i]);
        }

        internal override void getInfo1(ref Joint.Info1 info) {
            // getInfo2 reads ax and angle without recomputing them, so they must be refreshed here
            // first.
            computeAxesAndAngles();
            // The drive adds 3 rows whatever num is. Each axis adds a row only while at a stop or
            // powered, matching the rows addLimot writes in getInfo2.
            info.m=drive ? 3 : 0;
            for(int i = 0;i<num;i++)
                if(limot[i].testRotationalLimit(angle[i])||limot[i].fmax>0)
                    info.m++;
        }

        internal override void getInfo2(Constraint[] J, int info) {
            int row = 0;
            if(drive) {
                // erp is the fraction of the angle error removed per step. For example, fps 60,
                // erp 0.2 and 0.1 rad give 1.2 rad/s. Only body 1 gets Jacobian entries, so the
                // drive acts on its world orientation.
                float k = -Constraint.fps*erp;
                // These rows use ax[0..2], which are current only while num is 3, as SetRotation
                // sets it.
                for(int i = 0;i<3;i++) {
                    J[info+i].J1a=ax[i];
                    J[info+i].c=k*angle[i];
                    J[info+i].cfm=softness;
                }
                row=3;
            }
            for(int i = 0;i<num;i++) {
                // Euler angles turn against their axes: a stop acts on -axis (motors keep +axis)
                dVector3 a = mode==Mode.Euler&&limot[i].limit!=0 ? -ax[i] : ax[i];
                // addLimot returns the number of rows it wrote (0 or 1), so row advances only for
                // active axes.
                row+=limot[i].addLimot(this, J, info, row, ref a, true);
            }
        }
    }
}
