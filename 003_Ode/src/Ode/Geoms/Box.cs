using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode
{
    public class Box : Geom
    {
        public dVector3 side;
        public Box(Space space, dVector3 lengths) : base(space, true) => throw null;      // (unreferenced; Frame.CreateGeom / RaceScene.CreateSelectionGeom will need a ctor)
        public Box(Space space, float lx, float ly, float lz) : base(space, true) => throw null;   // (unreferenced, optional)
        internal override void computeAABB() => throw null;
        public override float PointDepth(ref dVector3 q) => throw null;
        public override int CollideRayThis(Ray ray, CollisionFlags flags, ContactGeomList contacts, int cur) => throw null;
        public override int CollideThisPlane(Plane plane, CollisionFlags flags, ContactGeomList contacts, int cur) => throw null;
        public static int CollideBoxBox(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) => throw null;
        public static int CollideBoxPlane(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) => throw null;
    }
}
