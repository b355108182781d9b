/*
 * Bundles preallocated scratch objects (a ray, a plane, three contact lists, an index list and a
 * bounding box) into a TriMeshVariables, which ThreadVariables creates once in its constructor
 * together with its collider data object.
 */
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

        public TriMeshVariables() {
            // Ray and plane start with a null first argument; the plane's defaults are normal +Z
            // and distance 0.
            ray = new Ray(null, 0);
            plane = new Plane(null, dVector3.UnitZ, 0);
            // Each of the three contact lists gets 10 as its constructor argument.
            contactsA = new ContactGeomList(10);
            contactsB = new ContactGeomList(10);
            contactsP = new ContactGeomList(10);
            ce = new List<int>();
            aabbNew = new Geom.SFAABB();
        }
    }

    public class ThreadVariables
    {
        public TriMeshVariables triMeshVariables;
        internal Geom.SpaceGeomColliderData spaceGeomColliderData;

        public ThreadVariables() {
            triMeshVariables = new TriMeshVariables();
            spaceGeomColliderData = new Geom.SpaceGeomColliderData();
        }
    }
}
