using System;

namespace Ode.Joints {
    public class Hinge2 : Joint {
        private dVector3 anchor1 = new dVector3(), anchor2 = new dVector3();
        private dVector3 axis1 = new dVector3();       // suspension / steering axis, in body 1's frame
        private dVector3 axis2 = new dVector3();       // wheel axle, in body 2's frame (world without body 2)
        private dVector3 ref1 = new dVector3();        // axle seen from body 1 when it was set: zero steering angle
        private dVector3 ref2 = new dVector3();        // (axis 1 seen from body 2: unused, the wheel spins freely)
        private JointLimitMotor limot1 = new JointLimitMotor();   // steering stops/motor; also holds the suspension parameters
        private JointLimitMotor limot2 = new JointLimitMotor();   // wheel motor
        //========================================================================
        // Hinge2
        // 2 DOF: steering about axis 1 and spin about axis 2, with a soft suspension along axis 1
        //========================================================================
        public Hinge2(World world, JointGroup group) : base(world, group) {
            init();
        }

        internal override void init() {
            anchor1.SetZero();
            anchor2.SetZero();
            // Default steering axis Z and axle X until SetAxis1 and SetAxis2 are called.
            axis1=ref2=dVector3.UnitZ;
            axis2=ref1=dVector3.UnitX;
            limot1.init(world);
            limot2.init(world);
            // The suspension starts with the joint's own ERP and CFM; the Suspension parameters
            // override them.
            limot1.suspension_erp=erp;
            limot1.suspension_cfm=cfm;
            type=Type.Hinge2;
        }

        public void SetAnchor(dVector3 anchor) {
            Ball.setAnchors(this, ref anchor, ref anchor1, ref anchor2);
        }

        public void SetAxis1(dVector3 axis) {
            Universal.setAxes(this, axis, ref axis1, ref ref2, false);
        }

        public void SetAxis2(dVector3 axis) {
            Universal.setAxes(this, axis, ref axis2, ref ref1, true);
        }

        public void SetStop(float lo, float hi) {
            limot1.lostop=lo;
            limot1.histop=hi;
        }

        public override void SetParam(Param parameter, float value) {
            int group = (int)parameter>>8;
            parameter&=(Param)0xff;
            // Group 0 sets steering and suspension, group 1 sets the wheel, and group 3 sets both;
            // group 2 is ignored.
            if(group==0||group==3)
                limot1.set(parameter, value);
            if(group==1||group==3)
                limot2.set(parameter, value);
        }

        // world axes and steering angle (rotation of body 1 about axis 1 relative to body 2)
        private float getAxesAndAngle(out dVector3 ax1, out dVector3 ax2) {
            dVector3 r1;
            OdeMath.dMULTIPLY0_331(out ax1, ref node0.body.p.posr, ref axis1);
            OdeMath.dMULTIPLY0_331(out r1, ref node0.body.p.posr, ref ref1);
            if(node1.body!=null)
                OdeMath.dMULTIPLY0_331(out ax2, ref node1.body.p.posr, ref axis2);
            else
                ax2=axis2;
            return Universal.angleAbout(ref ax1, ref ax2, ref r1);
        }

        internal override void getInfo1(ref Joint.Info1 info) {
            dVector3 ax1, ax2;
            // Two linear rows across axis 1, the suspension row and row 3; plus one for the
            // steering stop or motor and one for the wheel motor.
            info.m=4;
            if(limot1.testRotationalLimit(getAxesAndAngle(out ax1, out ax2))||limot1.fmax>0)
                info.m++;
            if(limot2.fmax>0)
                info.m++;
        }

        internal override void getInfo2(Constraint[] J, int info) {
            dVector3 a1, a2, err, ax1, ax2, p, q;
            getAxesAndAngle(out ax1, out ax2);
            Ball.getAnchors(this, ref anchor1, ref anchor2, out a1, out a2, out err);
            OdeMath.dPlaneSpace(ref ax1, out p, out q);
            // Linear rows only across axis 1; motion along it is left to the suspension row.
            Ball.setLinearRow(this, ref J[info], ref a1, ref a2, ref err, p, erp, cfm);
            Ball.setLinearRow(this, ref J[info+1], ref a1, ref a2, ref err, q, erp, cfm);
            // suspension: spring/damper written as ERP/CFM; the preload is a constant force pushing body 2 along +axis 1,
            // i.e. c -= preload * cfm (the solver solves J.v = c - cfm * force)
            Ball.setLinearRow(this, ref J[info+2], ref a1, ref a2, ref err, ax1, limot1.suspension_erp, limot1.suspension_cfm);
            // For example, preload 100 with cfm 1e-4 lowers c by 0.01.
            J[info+2].c-=limot1.suspension_preload*limot1.suspension_cfm;
            Universal.setPerpendicularRow(this, ref J[info+3], ref ax1, ref ax2, erp, cfm);
            int row = 4;
            // A return of 1 means a steering row was written at row 4.
            if(limot1.addLimot(this, J, info, row, ref ax1, true)==1) {
                // the wheel's spin about ax2 does not steer: body 2's part leaves ax2 out (with ax1 not quite square to the axle,
                // a fast spin would otherwise read as steering and hold the wheel off its stop)
                J[info+row].J2a=-(ax1-OdeMath.dDOT(ref ax1, ref ax2)*ax2);
                row++;
            }
            // The wheel has no stops: limit is forced off each step, so only a motor with fmax > 0
            // adds a row, as getInfo1 counts.
            limot2.limit=0;
            limot2.addLimot(this, J, info, row, ref ax2, true);
        }
    }
}
