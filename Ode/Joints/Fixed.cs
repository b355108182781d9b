/*
 * Fixed joint that holds one body rigidly to another, or to the world when there is no second
 * body, using six constraint rows. Set records the current relative orientation and offset.
 * getInfo2 then turns any drift from that pose into error terms scaled by erp and the frame rate,
 * so Set should run after the bodies are attached and posed.
 */
using System;

namespace Ode.Joints {
    public class Fixed : Joint {
        private dQuaternion qrel = new dQuaternion();
        /// <summary>
        /// Separation of body0 from body1 in body0's local frame, or body0's world position when
        /// there is no second body; zero until Set runs.
        /// </summary>
        private dVector3 offset = new dVector3();
        //========================================================================
        // Fixed
        // No anchor/axis needed for this joint.
        // 6 DOF which eliminates relative movement
        //========================================================================
        public Fixed(World world, JointGroup jointgroup) : base(world, jointgroup) {
            init();
        }

        internal override void init() {
            offset.SetZero();
            qrel.SetZero();
            type=Type.Fixed;
        }

        internal override void getInfo1(ref Joint.Info1 info) {

            info.m=6;
        }

        internal override void getInfo2(Constraint[] J, int info) {
            setFixedOrientation(J, info, ref qrel, 3);

            J[info].J1l.X=1f;
            J[info+1].J1l.Y=1f;
            J[info+2].J1l.Z=1f;

            dVector3 ofs;
            // Rotates the stored local offset back into world space using body0's current
            // rotation.
            OdeMath.dMULTIPLY0_331(out ofs, ref node0.body.p.posr, ref offset);
            if(node1.body!=null) {
                J[info].J1a.Y=-ofs.Z;
                J[info].J1a.Z=ofs.Y;
                J[info+1].J1a.X=ofs.Z;
                J[info+1].J1a.Z=-ofs.X;
                J[info+2].J1a.X=-ofs.Y;
                J[info+2].J1a.Y=ofs.X;
                J[info].J2l.X=-1f;
                J[info+1].J2l.Y=-1f;
                J[info+2].J2l.Z=-1f;
            }

            float k = Constraint.fps*erp;
            if(node1.body!=null) {
                for(int i = 0;i < 3;i++) {
                    // At the pose Set recorded, ofs equals p0 minus p1, so p1 - p0 + ofs is zero;
                    // only later drift produces a correcting term.
                    J[info+i].c=k*
                    (node1.body.p.posr.pos[i]-
                    node0.body.p.posr.pos[i]+ofs[i]);
                    J[info+i].cfm=cfm;
                }
            }
            else {
                for(int i = 0;i < 3;i++) {
                    // With no second body, offset holds body0's world position from Set, so body0
                    // is pulled back to that point.
                    J[info+i].c=k*
                    (offset[i]-
                    node0.body.p.posr.pos[i]);
                    J[info+i].cfm=cfm;
                }
            }
        }

        public void Set() {
            if(node1.body!=null) {
                OdeMath.dQMultiply1(out qrel, ref node0.body.q, ref node1.body.q);

                dVector3 delta = node0.body.p.posr.pos-node1.body.p.posr.pos;
                OdeMath.dMULTIPLY1_331(out offset, ref node0.body.p.posr, ref delta);
            }
            else {
                qrel=dQuaternion.Transpose(node0.body.q);
                offset=node0.body.p.posr.pos;
            }
        }
    }
}
