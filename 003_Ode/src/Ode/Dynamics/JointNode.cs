using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode
{
    public class JointNode { public Ode.Joints.Joint joint; public Body body; }

    public class JointNodeList : List<JointNode> { }
}
