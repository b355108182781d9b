using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode
{
    public struct ContactInfo
    {
        public Ode.Joints.SurfaceParameters surface;
        public dVector3 fdir1;
    }

    /// Reference type: colliders write through contacts[i].field.
    public class ContactGeom
    {
        public dVector3 pos;
        public dVector3 normal;                 // points into g1
        public float depth;
        public Geom g1, g2;
        public Color color;                     // debug colour
        public ContactInfo info;
    }

    /// Auto-growing pool of ContactGeom objects; indexer must allocate on demand.
    public class ContactGeomList
    {
        readonly List<ContactGeom> list;

        public ContactGeomList(int initialCapacity) {
            list = new List<ContactGeom>(initialCapacity);
        }

        /// <summary>
        /// Any non-negative index is valid. Entries are reused across calls, so a field a collider
        /// does not write keeps its earlier value.
        /// </summary>
        public ContactGeom this[int i] {
            get {
                while (list.Count <= i)
                    list.Add(new ContactGeom());
                return list[i];
            }
        }

        public int Count => list.Count;
    }

    public class RayContactGeomComparer : IComparer<ContactGeom>
    {
        public int Compare(ContactGeom a, ContactGeom b) => a.depth.CompareTo(b.depth);     // by depth (distance along ray)
    }
}
