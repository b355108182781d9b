using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode
{
    public class TriMeshVariables
    {
        public Ray ray;
        public Plane plane;
        public ContactGeomList contactsA, contactsB, contactsP;
        public List<int> ce;
        public Geom.SFAABB aabbNew;
    }

    public class ThreadVariables
    {
        public TriMeshVariables triMeshVariables;
        internal Geom.SpaceGeomColliderData spaceGeomColliderData;
    }
}
