using System;

namespace Ode.Joints {
    /// <summary>
    /// Four constraint rows (three ball rows and one perpendicular row), plus up to one limit/motor
    /// row per axis.
    /// </summary>
    public class Universal : Joint {
        private dVector3 anchor1 = new dVector3(), anchor2 = new dVector3();
        private dVector3 axis1 = new dVector3();       // in body 1's frame
        private dVector3 axis2 = new dVector3();       // in body 2's frame (world without body 2)
        private dVector3 ref1 = new dVector3();        // axis 2 seen from body 1 when it was set: zero of angle 1
        private dVector3 ref2 = new dVector3();        // axis 1 seen from body 2 when it was set: zero of angle 2
        private JointLimitMotor limot1 = new JointLimitMotor(), limot2 = new JointLimitMotor();
        //========================================================================
        // Universal
        // 2 DOF: ball + axis 1 (on body 1) kept perpendicular to axis 2 (on body 2)
        //========================================================================
        public Universal(World world, JointGroup group) : base(world, group) {
            init();
        }

        internal override void init() {
            anchor1.SetZero();
            anchor2.SetZero();
            // The default axes are perpendicular. Each reference equals the other axis, so both
            // angles start at zero.
            axis1=ref2=dVector3.UnitX;
            axis2=ref1=dVector3.UnitY;
            limot1.init(world);
            limot2.init(world);
            type=Type.Universal;
        }

        public void SetAnchor(dVector3 anchor) {
            Ball.setAnchors(this, ref anchor, ref anchor1, ref anchor2);
        }

        public void SetAnchor2(dVector3 anchor2) {
            Ball.setAnchor2(this, ref anchor2, ref this.anchor2);
        }

        public void SetAxis1(dVector3 axis) {
            // Also rewrites ref2, so the current pose becomes angle 2 = 0.
            setAxes(this, axis, ref axis1, ref ref2, false);
        }

        public void SetAxis2(dVector3 axis) {
            setAxes(this, axis, ref axis2, ref ref1, true);
        }

        public void SetStop(float lo, float hi) {
            limot1.lostop=lo;
            limot1.histop=hi;
        }

        public void SetStop2(float lo, float hi) {
            limot2.lostop=lo;
            limot2.histop=hi;
        }

        public override void SetParam(Param parameter, float value) {
            // Group 0 sets axis 1, group 1 sets axis 2, group 3 sets both; any other group is
            // ignored.
            int group = (int)parameter>>8;
            parameter&=(Param)0xff;
            if(group==0||group==3)
                limot1.set(parameter, value);
            if(group==1||group==3)
                limot2.set(parameter, value);
        }

        internal override void getInfo1(ref Joint.Info1 info) {
            dVector3 ax1, ax2;
            float angle1, angle2;
            getAxesAndAngles(this, ref axis1, ref axis2, ref ref1, ref ref2, out ax1, out ax2, out angle1, out angle2);
            // The two conditions below must give the same result as addLimot returning 1 in
            // getInfo2.
            info.m=4;
            if(limot1.testRotationalLimit(angle1)||limot1.fmax>0)
                info.m++;
            if(limot2.testRotationalLimit(angle2)||limot2.fmax>0)
                info.m++;
        }

        internal override void getInfo2(Constraint[] J, int info) {
            dVector3 a1, a2, err, ax1, ax2;
            float angle1, angle2;
            Ball.getAnchors(this, ref anchor1, ref anchor2, out a1, out a2, out err);
            // Row order: three linear rows, the perpendicular row at info + 3, then the
            // limit/motor rows.
            Ball.setLinearRow(this, ref J[info], ref a1, ref a2, ref err, dVector3.UnitX, erp, cfm);
            Ball.setLinearRow(this, ref J[info+1], ref a1, ref a2, ref err, dVector3.UnitY, erp, cfm);
            Ball.setLinearRow(this, ref J[info+2], ref a1, ref a2, ref err, dVector3.UnitZ, erp, cfm);
            getAxesAndAngles(this, ref axis1, ref axis2, ref ref1, ref ref2, out ax1, out ax2, out angle1, out angle2);
            setPerpendicularRow(this, ref J[info+3], ref ax1, ref ax2, erp, cfm);
            int row = 4;
            row+=limot1.addLimot(this, J, info, row, ref ax1, true);
            // Axis 2's row goes directly after axis 1's, or at row 4 when axis 1 added none.
            limot2.addLimot(this, J, info, row, ref ax2, true);
        }

        // Shared with Hinge2 (same geometry: axis 1 on body 1, axis 2 on body 2).
        // Stores the world axis in its body's frame (second = body 2) and, in the other body's frame, the reference
        // that makes the current pose the zero angle about the other axis.
        internal static void setAxes(Joint j, dVector3 axis, ref dVector3 bodyAxis, ref dVector3 otherRef, bool second) {
            // With second set, the axis belongs to body 2 and the reference to body 1; otherwise
            // the roles swap. A missing body means the world frame.
            OdeMath.dNormalize3(ref axis);
            Body own = second ? j.node1.body : j.node0.body, other = second ? j.node0.body : j.node1.body;
            if(own!=null)
                OdeMath.dMULTIPLY1_331(out bodyAxis, ref own.p.posr, ref axis);
            else
                bodyAxis=axis;
            if(other!=null)
                OdeMath.dMULTIPLY1_331(out otherRef, ref other.p.posr, ref axis);
            else
                otherRef=axis;
        }

        // world axes, angle 1 = rotation of body 1 about axis 1 and angle 2 = rotation of body 1 about axis 2,
        // both relative to body 2 and growing with (w1 - w2).axis as JointLimitMotor expects
        internal static void getAxesAndAngles(Joint j, ref dVector3 axis1, ref dVector3 axis2, ref dVector3 ref1, ref dVector3 ref2,
            out dVector3 ax1, out dVector3 ax2, out float angle1, out float angle2) {
            // node0.body must be non-null; node1.body may be null, in which case axis 2 and ref2
            // are in world coordinates.
            Body b0 = j.node0.body, b1 = j.node1.body;
            dVector3 r1, r2;
            OdeMath.dMULTIPLY0_331(out ax1, ref b0.p.posr, ref axis1);
            OdeMath.dMULTIPLY0_331(out r1, ref b0.p.posr, ref ref1);
            if(b1!=null) {
                OdeMath.dMULTIPLY0_331(out ax2, ref b1.p.posr, ref axis2);
                OdeMath.dMULTIPLY0_331(out r2, ref b1.p.posr, ref ref2);
            }
            else {
                ax2=axis2;
                r2=ref2;
            }
            // At the pose where the axes were set, r1 equals ax2 and r2 equals ax1 in world space,
            // so both angles are 0.
            angle1=angleAbout(ref ax1, ref ax2, ref r1);
            angle2=angleAbout(ref ax2, ref r2, ref ax1);
        }

        // angle turning 'from' onto 'to' about 'axis' (both roughly perpendicular to it)
        internal static float angleAbout(ref dVector3 axis, ref dVector3 from, ref dVector3 to) {
            // Result is in [-pi, pi]. Example: from X, to Y, about Z gives atan2(1, 0) = pi/2.
            dVector3 c;
            OdeMath.dCROSS(out c, ref from, ref to);
            return OdeMath.dAtan2(OdeMath.dDOT(ref c, ref axis), OdeMath.dDOT(ref from, ref to));
        }

        // one angular row keeping ax1 (body 1) perpendicular to ax2 (body 2): d(ax1.ax2)/dt = (w1 - w2).(ax1 x ax2)
        internal static void setPerpendicularRow(Joint j, ref Constraint row, ref dVector3 ax1, ref dVector3 ax2, float erp, float cfm) {
            // Example: fps 60, erp 0.2 and ax1.ax2 = 0.05 give c = -0.6, which drives the dot
            // product back to zero.
            dVector3 u;
            OdeMath.dCROSS(out u, ref ax1, ref ax2);
            row.J1a=u;
            if(j.node1.body!=null)
                row.J2a=-u;
            row.c=-Constraint.fps*erp*OdeMath.dDOT(ref ax1, ref ax2);
            row.cfm=cfm;
        }
    }
}
