using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode
{
    public class Ray : Geom
    {
        public float length;
        public Ray(Space space, float length) : base(space, true) => throw null;
        public dVector3 Pos { get => throw null; set => throw null; }     // = final.posr.pos
        public dVector3 Dir { get => throw null; set => throw null; }     // = final.posr.col2 (setter builds a rotation)
        internal override void computeAABB() => throw null;
        public override float PointDepth(ref dVector3 q) => throw null;
        public override int CollideThisPlane(Plane plane, CollisionFlags flags, ContactGeomList contacts, int cur) => throw null;
        public static int CollideRayBox(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) => throw null;
        public static int CollideRaySphere(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) => throw null;
        public static int CollideRayPlane(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur) => throw null;
    }
}
