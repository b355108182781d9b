using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode.Joints
{
    public class JointGroup
    {
        public JointGroup() => throw null;
        public List<Joint> joints;
        public ContactGeomList contactGeoms;
        public int Cur => throw null;
        public Contact GetNewContact() => throw null;
        public void EmptyContacts() => throw null;
        public void ForAllJoints(Action<Joint> action) => throw null;
        public void Enable(bool enabled) => throw null;
    }
}
