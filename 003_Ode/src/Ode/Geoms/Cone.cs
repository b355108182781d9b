using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode
{
    public class Cone : Geom
    {
        internal float radius, lz;
        public Cone(Space space, float radius, float length) : base(space, true) => throw null;   // (unreferenced; Frame.CreateGeom for ShapeType.ConeX)
        internal override void computeAABB() => throw null;
        public override float PointDepth(ref dVector3 q) => throw null;
        public override int CollideRayThis(Ray ray, CollisionFlags flags, ContactGeomList contacts, int cur) => throw null;
        public override int CollideThisPlane(Plane plane, CollisionFlags flags, ContactGeomList contacts, int cur) => throw null;
        public static int CollideConePlane(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) => throw null;
        public static int CollideRayCone(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) => throw null;
        public static int CollideConeN(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) => throw null;
    }
}
