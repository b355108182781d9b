using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode
{
    /// <summary>
    /// One node per attached body end: the body's jointNodes list holds the node, and the node
    /// points back to its joint.
    /// </summary>
    public class JointNode { public Ode.Joints.Joint joint; public Body body; }

    public class JointNodeList : List<JointNode>
    {
        // searches from the end: the most recent nodes (this step's contacts) are removed first
        internal void RemoveNode(JointNode node) {
            for (int i = Count - 1; i >= 0; i--)
                if (this[i] == node) {
                    RemoveAt(i);
                    return;
                }
        }
    }
}
