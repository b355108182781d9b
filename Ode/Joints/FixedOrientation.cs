/*
 * Joint that holds the orientation of body 1 relative to body 2, or to the world, while leaving
 * translation free, using three angular rows from setFixedOrientation. Set() must be called after
 * Attach to capture the orientation to hold; until then qrel is the zero quaternion set by init.
 */
using System;

namespace Ode.Joints {
    public class FixedOrientation : Joint {
        private dQuaternion qrel = new dQuaternion();
        //========================================================================
        // FixedOrientation
        // Fixed without the linear rows: 3 DOF, keeps the relative orientation captured by Set()
        //========================================================================
        public FixedOrientation(World world, JointGroup group) : base(world, group) {
            init();
        }

        internal override void init() {
            qrel.SetZero();
            type=Type.FixedOrientation;
        }

        public void Set() {
            // qrel = q0^-1 * q1; with no body 2 it is q0's inverse, which holds body 1's current
            // world orientation.
            if(node1.body!=null)
                OdeMath.dQMultiply1(out qrel, ref node0.body.q, ref node1.body.q);
            else
                qrel=dQuaternion.Transpose(node0.body.q);
        }

        // StopERP / StopCFM act on the joint's own ERP / CFM
        public override void SetParam(Param parameter, float value) {
            switch(parameter) {
                case Param.StopERP: erp=value; break;
                case Param.StopCFM: cfm=value; break;
                // ERP and CFM go to the base, which sets erp and cfm as well.
                default: base.SetParam(parameter, value); break;
            }
        }

        internal override void getInfo1(ref Joint.Info1 info) {
            info.m=3;
        }

        internal override void getInfo2(Constraint[] J, int info) {
            setFixedOrientation(J, info, ref qrel, 0);
        }
    }
}
