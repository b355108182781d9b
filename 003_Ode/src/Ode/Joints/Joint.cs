using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode.Joints
{
    public abstract class Joint
    {
        public struct Info1 { public int m, nub; }
        public enum Type { None, Ball, Hinge, Slider, Contact, Universal, Hinge2, Fixed, Null, AMotor, LMotor, FixedOrientation }
        public enum Param
        {
            LoStop = 0, HiStop, Vel, FMax, FudgeFactor, Bounce, CFM, StopERP, StopCFM, SuspensionERP, SuspensionCFM, ERP, SuspensionPreload,
            LoStop2 = 0x100, HiStop2, Vel2, FMax2, FudgeFactor2, Bounce2, CFM2, StopERP2, StopCFM2, SuspensionERP2, SuspensionCFM2, ERP2,
            LoStop3 = 0x200, HiStop3, Vel3, FMax3, FudgeFactor3, Bounce3, CFM3, StopERP3, StopCFM3, SuspensionERP3, SuspensionCFM3, ERP3,
            LoStop4 = 0x300, HiStop4, Vel4, FMax4, FudgeFactor4, Bounce4, CFM4, StopERP4, StopCFM4, SuspensionERP4, SuspensionCFM4, ERP4,  // group 4 = "all axes" (see LMotor.SetParam)
        }

        protected Joint(World world, JointGroup group) => throw null;
        internal World world;
        internal JointNode node0, node1;
        internal Type type;
        internal float erp, cfm;

        public float ERP { get => throw null; set => throw null; }
        public float CFM { get => throw null; set => throw null; }
        public object Data { get => throw null; set => throw null; }
        public World World { get => throw null; set => throw null; }
        public JointGroup JointGroup { get => throw null; set => throw null; }
        public bool IsEnabled { get => throw null; set => throw null; }
        public void Attach(Body b1, Body b2) => throw null;
        public void Detach() => throw null;
        public Body GetBody(int index) => throw null;
        public virtual void ReInit() => throw null;
        public static bool AreConnectedExcluding(Body b1, Body b2, Type jointType) => throw null;

        internal abstract void init();
        internal abstract void getInfo1(ref Info1 info);
        internal abstract void getInfo2(Constraint[] J, int info);
        public virtual void SetParam(Param parameter, float value) => throw null;
        protected void setFixedOrientation(Constraint[] J, int info, ref dQuaternion qrel, int start_row) => throw null;
    }
}
