/*
 * Abstract base for all joints. Two JointNode links tie a joint into its bodies' jointNodes lists,
 * and erp and cfm default to the world's values. Each subclass reports its row count in getInfo1
 * and fills that many Constraint rows from offset info in getInfo2. Non-contact joints are added
 * to their world's and group's joint lists; contacts are not, and instead register their group in
 * World.contactGroups through the World setter. Constraint.fps must be set before getInfo2 runs,
 * since the row corrections scale by it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode.Joints
{
    public abstract class Joint
    {
        public struct Info1 { public int m, nub; }
        public enum Type { None, Ball, Hinge, Slider, Contact, Universal, Hinge2, Fixed, Null, AMotor, LMotor, FixedOrientation }
        /// <summary>
        /// The low byte names the parameter and the high byte the axis group: Vel2 = 0x102 is Vel
        /// for group 1.
        /// </summary>
        public enum Param
        {
            LoStop = 0, HiStop, Vel, FMax, FudgeFactor, Bounce, CFM, StopERP, StopCFM, SuspensionERP, SuspensionCFM, ERP, SuspensionPreload,
            LoStop2 = 0x100, HiStop2, Vel2, FMax2, FudgeFactor2, Bounce2, CFM2, StopERP2, StopCFM2, SuspensionERP2, SuspensionCFM2, ERP2,
            LoStop3 = 0x200, HiStop3, Vel3, FMax3, FudgeFactor3, Bounce3, CFM3, StopERP3, StopCFM3, SuspensionERP3, SuspensionCFM3, ERP3,
            LoStop4 = 0x300, HiStop4, Vel4, FMax4, FudgeFactor4, Bounce4, CFM4, StopERP4, StopCFM4, SuspensionERP4, SuspensionCFM4, ERP4,  // group 4 = "all axes" (see LMotor.SetParam)
        }

        protected Joint(World world, JointGroup group) {
            this.world = world;
            this.group = group;
            node0 = new JointNode { joint = this };
            node1 = new JointNode { joint = this };
            enabled = true;
            // Without a world, the defaults are ERP 0.2 and CFM 1e-5.
            erp = world != null ? world.ERP : 0.2f;
            cfm = world != null ? world.CFM : 1e-5f;
            if (!(this is Contact)) {
                if (world != null)
                    world.joints.Add(this);
                if (group != null)
                    group.joints.Add(this);
            }
        }
        internal World world;
        internal JointNode node0, node1;
        internal Type type;
        internal float erp, cfm;
        internal JointGroup group;
        internal bool enabled;
        internal bool reversed;     // Attach(null, b): the bodies were swapped
        object data;

        public float ERP { get { return erp; } set { erp = value; } }
        public float CFM { get { return cfm; } set { cfm = value; } }
        public object Data { get { return data; } set { data = value; } }

        /// Contacts: registers this step's contact with the world (it leaves it on JointGroup.EmptyContacts).
        public World World {
            get { return world; }
            set {
                if (this is Contact) {
                    world = value;
                    // Each group is added once, however many of its contacts are set to the world.
                    if (value != null && group != null && !value.contactGroups.Contains(group))
                        value.contactGroups.Add(group);
                    return;
                }
                if (world == value)
                    return;
                if (world != null)
                    world.joints.Remove(this);
                world = value;
                if (world != null)
                    world.joints.Add(this);
            }
        }

        public JointGroup JointGroup {
            get { return group; }
            set {
                if (group == value)
                    return;
                // A contact's group is only recorded here; group.joints is not changed.
                if (!(this is Contact)) {
                    if (group != null)
                        group.joints.Remove(this);
                    if (value != null)
                        value.joints.Add(this);
                }
                group = value;
            }
        }

        public bool IsEnabled { get { return enabled; } set { enabled = value; } }

        public void Attach(Body b1, Body b2) {
            // Detaching first drops the nodes from any previous bodies' lists, so reattaching
            // leaves no stale links.
            Detach();
            reversed = false;
            // A lone body is always kept in node0, which subclasses read without a null check;
            // reversed records the swap for GetBody and the contact normal.
            if (b1 == null) {
                b1 = b2;
                b2 = null;
                reversed = true;
            }
            node0.body = b1;
            node1.body = b2;
            if (b1 != null)
                b1.jointNodes.Add(node0);
            if (b2 != null)
                b2.jointNodes.Add(node1);
        }

        public void Detach() {
            if (node0.body != null)
                node0.body.jointNodes.RemoveNode(node0);
            if (node1.body != null)
                node1.body.jointNodes.RemoveNode(node1);
            node0.body = null;
            node1.body = null;
        }

        /// Bodies in the order given to Attach (a reversed joint gives back the null body as index 0).
        public Body GetBody(int index) {
            // Example: after Attach(null, b), GetBody(0) maps to node1 and returns null, while
            // GetBody(1) returns b.
            if (reversed)
                index = 1 - index;
            return index == 0 ? node0.body : node1.body;
        }

        public virtual void ReInit() { }

        public static bool AreConnectedExcluding(Body b1, Body b2, Type jointType) {
            JointNodeList nodes = b1.jointNodes;
            for (int i = 0, n = nodes.Count; i < n; i++) {
                Joint j = nodes[i].joint;
                // Returns true if any joint on b1, other than one of jointType, links b1 with b2
                // through either node.
                if (j.type != jointType && (j.node0.body == b2 || j.node1.body == b2))
                    return true;
            }
            return false;
        }

        internal abstract void init();
        internal abstract void getInfo1(ref Info1 info);
        internal abstract void getInfo2(Constraint[] J, int info);

        public virtual void SetParam(Param parameter, float value) {
            // Only the low byte is used, so ERP2 or CFM3 also set this joint's erp or cfm.
            switch (parameter & (Param)0xff) {
                case Param.ERP: erp = value; break;
                case Param.CFM: cfm = value; break;
            }
        }

        /// 3 angular rows (from start_row) keeping the relative orientation qrel = q0^-1 * q1 captured by Set() (q1 = identity without body 2).
        protected void setFixedOrientation(Constraint[] J, int info, ref dQuaternion qrel, int start_row) {
            int r = info + start_row;
            Body b0 = node0.body, b1 = node1.body;
            // Body 1 is driven by its angular velocity directly, one world axis per row; body 2
            // gets the opposite sign.
            J[r].J1a.X = 1f;
            J[r + 1].J1a.Y = 1f;
            J[r + 2].J1a.Z = 1f;
            // e = q0 * qrel * q1^-1: world rotation still missing between the bodies (identity when aligned)
            dQuaternion t, e;
            OdeMath.dQMultiply0(out t, ref b0.q, ref qrel);
            if (b1 != null) {
                J[r].J2a.X = -1f;
                J[r + 1].J2a.Y = -1f;
                J[r + 2].J2a.Z = -1f;
                OdeMath.dQMultiply2(out e, ref t, ref b1.q);
            }
            else
                e = t;
            // For small errors the vector part of e is half the angle times the axis, so the
            // factor 2 turns it into an angle: e.X = 0.05 with fps 100 and erp 0.2 gives c = -2.
            float k = -2f * Constraint.fps * erp;
            // e and -e are the same rotation, and the sign flip keeps the correction on the
            // shorter way round.
            if (e.W < 0)
                k = -k;
            J[r].c = k * e.X;
            J[r + 1].c = k * e.Y;
            J[r + 2].c = k * e.Z;
            J[r].cfm = J[r + 1].cfm = J[r + 2].cfm = cfm;
        }
    }
}
