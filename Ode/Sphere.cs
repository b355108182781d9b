using System.Linq;

namespace Ode {
    public class Sphere : Geom {
        internal float radius = 1f;
        public Sphere(Space space, float radius) : base(space, true) {
            type=Class.Sphere;
            this.radius=radius;
        }

        internal override void computeAABB() {
            aabb.Min.X=final.posr.pos.X-radius;
            aabb.Max.X=final.posr.pos.X+radius;
            aabb.Min.Y=final.posr.pos.Y-radius;
            aabb.Max.Y=final.posr.pos.Y+radius;
            aabb.Min.Z=final.posr.pos.Z-radius;
            aabb.Max.Z=final.posr.pos.Z+radius;
        }

        public float Radius {
            get {
                return radius;
            }
            set {
                radius=value;
                Moved();
            }
        }
        public override float PointDepth(ref dVector3 q) {
            // Depth is positive inside, zero on the surface and negative outside: radius 2 with
            // the point 3 away gives -1.
            recomputeAABB();

            dVector3 delta = q-Position;
            return radius-delta.Length();
        }

        public static int CollideSphereSphere(Geom o1, Geom o2,
            Geom.CollisionFlags flags, ContactGeomList contacts, int cur) {

            int numc = CollideSpheres(o1.Position, ((Sphere)o1).Radius,
            o2.Position, ((Sphere)o2).Radius, contacts, cur);
            // CollideSpheres wrote numc contacts starting at cur; only those are stamped with the
            // geoms.
            for(int i = cur;i < (cur+numc);i++) {
                ContactGeom contact = contacts[i];
                contact.g1=o1;
                contact.g2=o2;
            }
            return numc;
        }

        public static int CollideSphereBox(Geom o1, Geom o2,
            Geom.CollisionFlags flags, ContactGeomList contacts, int cur) {

            dVector3 u, clp, p;
            float depth;

            bool outside = false;


            Sphere sphere = (Sphere)o1;
            Box box = (Box)o2;

            ContactGeom contact = contacts[cur];
            contact.g1=o1;
            contact.g2=o2;
            // get p1 in the coordinates of the box's space

            p = o1.final.posr.pos-o2.final.posr.pos;

            u = new dVector3();
            clp = new dVector3();

            // half of the box's size
            u.X=box.side.X*0.5f;
            // get box Xside into clp
            clp.X=OdeMath.dDOT(ref p, o2.final.posr.col0);
            if(clp.X < -u.X) {
                clp.X=-u.X;
                outside=true;
            }
            if(clp.X > u.X) {
                clp.X=u.X;
                outside=true;
            }
            // half of the box's size
            u.Y=box.side.Y*0.5f;
            // get box Yside into clp
            clp.Y=OdeMath.dDOT(ref p, o2.final.posr.col1);
            if(clp.Y < -u.Y) {
                clp.Y=-u.Y;
                outside=true;
            }
            if(clp.Y > u.Y) {
                clp.Y=u.Y;
                outside=true;
            }
            // half of the box's size
            u.Z=box.side.Z*0.5f;
            // get box Zside into clp
            clp.Z=OdeMath.dDOT(ref p, o2.final.posr.col2);
            if(clp.Z < -u.Z) {
                clp.Z=-u.Z;
                outside=true;
            }
            if(clp.Z > u.Z) {
                clp.Z=u.Z;
                outside=true;
            }

            // With the centre inside the box, the sphere is pushed out through the nearest face.
            // Half sizes (1,1,1) and centre (0,0.8,0) give face distances 1, 0.2 and 1, so the
            // normal is +Y in world space and depth is 0.2 + radius.
            if(outside==false) {
                // find depth of generated new clp. Without this I'm getting contact points on
                // top of the box while the sphere stays above it.
                // Option 1. - find Y closest side (Z or X) and change box height for a depth
                // rather to add height of the box

                // difference between box and box side is negative!
                // calculation of the smallest distance from the sphere's center to a side of the box
                float min_distance = u.X-OdeMath.dFabs(clp.X);
                int mini = 0;
                for(int i = 1;i < 3;i++) {
                    // u[i] - |clp[i]| is the distance to the nearer face on axis i. It is never
                    // negative here because clp was not clamped.
                    float d = u[i]-OdeMath.dFabs(clp[i]);
                    if(d < min_distance) {
                        min_distance=d;
                        mini=i;
                    }
                }

                // We have clp and depth so fill the rest of contact data
                // position all in world, normal could just be rotated and depth could stay the way as is
                contact.pos=o1.final.posr.pos;
                // normal...
                dVector3 xn = dVector3.Zero;
                xn[mini]=(clp[mini] > 0f) ? 1f : -1f;
                OdeMath.dMULTIPLY0_331(out contact.normal, ref o2.final.posr, ref xn);
                // ...and depth
                contact.depth=(min_distance+sphere.radius);
                return 1;
            }

            // find the closest point on the box to p1
            dVector3 pointonbox = new dVector3();
            // This rotates clp back to a world-space offset from the box centre. normalv then runs
            // from the closest point to the sphere centre.
            OdeMath.dMULTIPLY0_331(out pointonbox, ref o2.final.posr, ref clp);
            dVector3 normalv = p-pointonbox;
            float len = sphere.radius-normalv.Length();
            // len is the depth. Exactly touching (len 0) still gives a contact.
            if(len < 0f) {
                // no collision
                return 0;
            }
            contact.pos=pointonbox+o2.final.posr.pos;
            contact.normal=normalv;
            OdeMath.dNormalize3(ref contact.normal);
            contact.depth=len;
            return 1;
        }

        public static int CollideSpherePlane(Geom o1, Geom o2,
            Geom.CollisionFlags flags, ContactGeomList contacts, int cur) {
            return ((Sphere)o1).CollideThisPlane((Plane)o2, flags, contacts, cur);
        }

        public override float BSRadius {
            get {
                return radius;
            }
        }

        public override int CollideRayThis(Ray ray,
            Geom.CollisionFlags flags, ContactGeomList contacts, int cur) {
            dVector3 p = ray.final.posr.pos-final.posr.pos;
            dVector3 u = ray.final.posr.col2;
            // This solves |p + λu|² = r² for a unit u: λ = -pu ± sqrt(pu² - (|p|² - r²)). With
            // origin offset (0,0,-5), u (0,0,1) and r 1: pu is -5, tca2 is 24, t is 1, so λ is 4.
            float pu = OdeMath.dDOT(ref p, ref u);
            float p_len2 = OdeMath.dDOT(ref p, ref p);

            float tca2 = p_len2 - radius*radius;
            float t = pu*pu - tca2;
            if(t < 0f) {
                return 0;
            }
            t=OdeMath.dSqrt(t);

            // get closest intersection point which is not behind ray origin.
            float lambda = -pu - t;
            // If the near hit is behind the origin, the ray starts inside and the exit point is
            // used.
            if(lambda < 0f) {
                lambda=-pu+t;
                if(lambda < 0f) {
                    return 0;
                }
            }
            if(ray.length < lambda) {
                return 0;
            }

            ContactGeom contact = contacts[cur];
            contact.pos=ray.final.posr.pos+lambda*u;
            // tca2 < 0 means the origin is inside the sphere, so the normal is flipped to point
            // inward.
            float side = (tca2 < 0f) ? -1f : 1f;
            contact.normal=side*(contact.pos-final.posr.pos);
            OdeMath.dNormalize3(ref contact.normal);
            contact.depth=lambda;
            contact.g1=ray;
            contact.g2=this;
            return 1;
        }

        public override int CollideThisPlane(Plane plane,
            Geom.CollisionFlags flags, ContactGeomList contacts, int cur) {
            // dist is how far the sphere's lowest point lies inside the half-space. With plane
            // normal (0,1,0), d 0, centre y 0.5 and radius 1, dist is 0.5. The contact is placed
            // at that deepest point.
            float dist = plane.d-OdeMath.dDOT(final.posr.pos, plane.normal)+radius;

            if(dist >= 0f) {
                ContactGeom contact = contacts[cur];
                contact.g1=this;
                contact.g2=plane;
                contact.normal=plane.normal;
                contact.pos=final.posr.pos-plane.normal*radius;
                contact.depth=dist;
                return 1;
            }
            return 0;
        }
    }
}
