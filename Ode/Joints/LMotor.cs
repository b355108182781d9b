/*
 * Drives or limits how far body 0 moves relative to body 1, or to the world, along up to three
 * axes. Callers set the axis count with SetNumAxes, the axes with SetAxis, and stops and motor
 * values with SetParam; Set records the current separation as the zero point. getInfo1 measures
 * the displacement along each world-space axis and counts one constraint row for each axis at a
 * limit or with a positive motor force. getInfo2 then has the per-axis JointLimitMotor objects
 * write those rows.
 */
using System;
using Microsoft.Xna.Framework;

namespace Ode.Joints
{
    public class LMotor : Joint
    {
        /// <summary>
        /// Number of active axes, from 0 to 3. Only the first num entries of rel, axis and limot
        /// are used.
        /// </summary>
        int num;
        /// <summary>
        /// Frame of each stored axis: 1 means body 0's frame, 2 means body 1's frame, and any other
        /// value means the world frame.
        /// </summary>
        int[] rel = new int[3];
        dVector3[] axis = new dVector3[3];
        /// <summary>
        /// Scratch world-space axes, rebuilt before every use so they follow the bodies' current
        /// rotations.
        /// </summary>
        dVector3[] ax = new dVector3[3];
        JointLimitMotor[] limot = new JointLimitMotor[3];
        dVector3 pos = new dVector3();
        /// <summary>
        /// Zero point written by Set: the separation in body 1's frame, or body 0's world position
        /// when there is no second body.
        /// </summary>
        dVector3 offset = new dVector3();

        public LMotor(World world, JointGroup jointgroup) : base(world, jointgroup) { init(); }

        internal override void init()
        {
            num = 0;
            for (int i = 0; i < 3; i++) 
            {
                axis[i] = new dVector3();
                axis[i].SetZero();
                limot[i] = new JointLimitMotor();
                limot[i].init(world);
                pos[i] = 0;
            }
            offset.SetZero();

            type = Type.LMotor;
        }

        private void lmotorComputeGlobalAxes(dVector3[] ax)
        {
            ax[0] = new dVector3();
            ax[1] = new dVector3();
            ax[2] = new dVector3();

            for (int i = 0; i < num; i++)
            {
                if (rel[i] == 1)
                {
                    // Turns the body-local axis into world space using body 0's rotation.
                    OdeMath.dMULTIPLY0_331(out ax[i], ref node0.body.p.posr, ref axis[i]);
                }
                else if (rel[i] == 2)
                {
                    // When there is no body 1, ax[i] keeps the zero vector set above. SetAxis
                    // prevents this case by changing rel 2 to 1 when no second body exists.
                    dVector3 temp = axis[i];
                    if (node1.body != null)
                    {
                        OdeMath.dMULTIPLY0_331(out ax[i], ref node1.body.p.posr, ref temp);
                    }
                }
                else 
                    ax[i] = axis[i];
            }
        }

        private void lmotorGetPosition()
        {
            lmotorComputeGlobalAxes(ax);

            // q is the displacement since Set. Example: Set with body 0 at (3,0,0) and an
            // unrotated body 1 at (1,0,0) stores offset (2,0,0). After body 0 moves to (4,0,0), q
            // is (1,0,0), so an axis of (1,0,0) reads position 1.
            dVector3 q = new dVector3();
            if (node1.body != null)
            {
                dVector3 offset2;
                OdeMath.dMULTIPLY0_331(out offset2, ref node1.body.p.posr, ref offset);
                q = node0.body.p.posr.pos - offset2 - node1.body.p.posr.pos;
            }
            else
            {
                q = node0.body.p.posr.pos - offset;
            }

            for (int i = 0; i < num; i++)
            {
                pos[i] = OdeMath.dDOT(ref ax[i], ref q);
            }
        }

        /// <summary>
        /// Uses the transposed rotation so the separation is stored in body 1's frame.
        /// lmotorGetPosition rotates it back, which keeps the zero point attached to body 1 as it
        /// turns.
        /// </summary>
        public void Set()
        {
            dVector3 q = node0.body.p.posr.pos;
            if (node1.body != null)
            {
                q -= node1.body.p.posr.pos;
                OdeMath.dMULTIPLY1_331(out offset, ref node0.body.p.posr, ref q);
            }
            else
                offset = node0.body.p.posr.pos;
        }

        /// <summary>
        /// Opens a window of width dPos on each axis. Example: pos (1,2,3) with dPos 0.5 gives the
        /// stops [1,1.5], [2,2.5] and [3,3.5].
        /// </summary>
        public void SetPosition(Vector3 pos, float dPos)
        {
            SetParam(Param.LoStop, pos.X);
            SetParam(Param.HiStop, pos.X + dPos);
            SetParam(Param.LoStop2, pos.Y);
            SetParam(Param.HiStop2, pos.Y + dPos);
            SetParam(Param.LoStop3, pos.Z);
            SetParam(Param.HiStop3, pos.Z + dPos);
        }
        public float GetPosition(int anum)
        {
            if (anum < 0) anum = 0;
            if (anum > 3) anum = 3;
            return pos[anum];
        }
        
        /// <summary>
        /// Refreshes pos first, so the limit test sees the current displacement. An axis that is
        /// neither at a stop nor powered adds no row.
        /// </summary>
        internal override void getInfo1(ref Info1 info)
        {
            info.m = 0;

            lmotorGetPosition();

            for (int i = 0; i < num; i++) 
            {
                if (limot[i].testLinearLimit(pos[i]) || limot[i].fmax > 0)
                {
                    info.m++;
                }
            }
        }

        internal override void getInfo2(Constraint[] J, int info)
        {
            int nrow = 0;

            lmotorComputeGlobalAxes(ax);

            // Rows are packed from 0. Each addLimot call returns how many rows it filled, and nrow
            // moves past them to give the next axis the next free row.
            for (int i = 0; i < num; i++)
                nrow += limot[i].addLimot(this, J, info, nrow, ref ax[i], false);

        }

        /// <summary>
        /// anum is clamped to 0..2. A world-space vector a is turned into the chosen body's frame
        /// by the transposed rotation and then normalised, so GetAxis returns this stored local
        /// vector, not a world axis.
        /// </summary>
        public void SetAxis(int anum, int rel, dVector3 a)
        {
            if (anum < 0) anum = 0;
            if (anum > 2) anum = 2;

            if (node1.body == null && rel == 2)
                rel = 1;

            this.rel[anum] = rel;

            if (rel > 0) {
                if (rel == 1) OdeMath.dMULTIPLY1_331(out axis[anum], ref node0.body.p.posr, ref a);
                else OdeMath.dMULTIPLY1_331(out axis[anum], ref node1.body.p.posr, ref a);
            }
            else axis[anum] = a;
            OdeMath.dNormalize3(ref axis[anum]);
        }

        public void SetNumAxes(int num)
        {
            if (num < 0) num = 0;
            if (num > 3) num = 3;
            this.num = num;
        }

        public override void SetParam(Param parameter, float value)
        {
            // The bits above the low eight select the axis, and the low byte names the parameter.
            // An axis index of 0..2 updates one limot; any other index, such as 3, updates all
            // three.
            int axisIndex = (int)parameter >> 8;
            parameter &= (Param)0xff;

            if (axisIndex >= 0 && axisIndex <= 2)
                limot[axisIndex].set(parameter, value);
            else
            {
                limot[0].set(parameter, value);
                limot[1].set(parameter, value);
                limot[2].set(parameter, value);
            }
        }

        public int GetNumAxes()
        {
            return num;
        }

        public dVector3 GetAxis(int anum)
        {
            if (anum < 0) anum = 0;
            if (anum > 2) anum = 2;
            return axis[anum];
        }

        public float GetParam(Param parameter)
        {
            // Unlike SetParam, an out-of-range axis index is clamped here rather than applied to
            // every axis.
            int axisIndex = (int)parameter >> 8;
            if (axisIndex < 0) axisIndex = 0;
            if (axisIndex > 2) axisIndex = 2;
            parameter &= (Param)0xff;

            return limot[axisIndex].get(parameter);
        }
    }
}
