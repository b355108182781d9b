/*
 * Abstract base for geoms that contain other geoms; a space is itself a Geom, so spaces can nest
 * and be collided against each other. Members live in the public geoms list, which Add, Remove,
 * Update, computeAABB and Destroy all walk. Collide2 routes a pair to the right subclass entry
 * point depending on which side is a space, and collideAABBs is the shared last filter that calls
 * the user callback only for pairs on different bodies whose boxes overlap.
 */
using System;
using Ode;
using System.Collections.Generic;

namespace Ode
{
    public abstract class Space : Geom
    {
        // constructor/destructor
        public Space(Space space) : base(space, false)
        {
            lock_count = 0;
        }
        ~Space()
        {
            Destroy();
        }
        /// <summary>
        /// Clears each member's Space link before base.Destroy, so members are left without a
        /// reference back to this space; null entries are skipped.
        /// </summary>
        private void Destroy()
        {
            CheckNotLocked();

            for (int i = 0; i < geoms.Count; i++)
            {
                Geom g = geoms[i];
                if (g != null)
                {
                    g.Space = null;
                }
            }

            base.Destroy();
        }

        // space-subclass-specific functions

        internal abstract void cleanGeoms();

        public abstract void Collide(object data, System.Action<object, Geom, Geom> callback);
        protected abstract void collide2(object data, Geom geom, System.Action<object, Geom, Geom> callback);

        internal override void computeAABB()
        {
            int i, n;
            n = this.geoms.Count;
            if (n > 0)
            {
                // Max starts at float.MinValue so the first member's max always replaces it; the
                // loop then widens the box to the union of all member boxes.
                this.aabb.Min.X = Ode.Space.dInfinity;
                this.aabb.Max.X = float.MinValue;
                this.aabb.Min.Y = Ode.Space.dInfinity;
                this.aabb.Max.Y = float.MinValue;
                this.aabb.Min.Z = Ode.Space.dInfinity;
                this.aabb.Max.Z = float.MinValue;
                for (i = 0; i < n; ++i)
                {
                    this.aabb.Max = dVector3.Max(ref this.geoms[i].AABB.Max, ref this.aabb.Max);
                    this.aabb.Min = dVector3.Min(ref this.geoms[i].AABB.Min, ref this.aabb.Min);
                }
            }
            else
            {
                // An empty space gets a zero-size box at the origin.
                for (i = 0; i < 6; ++i)
                {
                    this.aabb.Max = dVector3.Zero;
                    this.aabb.Min = dVector3.Zero;
                }
            }
        }

        // Collide 2 geoms, but if either is a space, do a recursive space collide
        // instead. if both are spaces then the 1st one is recursed into
        internal static void Collide2(Geom g1, Geom g2, object data, Action<object, Geom, Geom> callback)
        {
            Space s1, s2;
            if (g1.IsSpace)
                s1 = (Space)g1;
            else
                s1 = null;
            if (g2.IsSpace)
                s2 = (Space)g2;
            else
                s2 = null;

            if (s1 != null)
            {
                if (s2 != null)
                {
                    // g1 and g2 are both spaces
                    if (s1 == s2)
                    {
                        // A space collided with itself runs its internal pair test instead of
                        // testing members against themselves.
                        s1.Collide(data, callback);
                    }
                    else
                    {
                        int i;
                        // When two different spaces meet, the smaller one's members are fed one at
                        // a time into the larger one's collide2; with 3 and 10 members that is 3
                        // calls, each scanning 10. Equal sizes take the else branch.
                        if (s1.geoms.Count < s2.geoms.Count)
                        {
                            for (i = 0; i < s1.geoms.Count; i++)
                            {
                                Geom g = s1.geoms[i];
                                s2.collide2(data, g, callback);
                            }
                        }
                        else
                        {
                            for (i = 0; i < s2.geoms.Count; i++)
                            {
                                Geom g = s2.geoms[i];
                                s1.collide2(data, g, callback);
                            }
                        }
                    }
                }
                else
                {
                    // space x nonspace
                    s1.collide2(data, g2, callback);
                }
            }
            else
            {
                if (s2 != null)
                {
                    // nonspace x space
                    s2.collide2(data, g1, callback);
                }
                else
                {
                    // nonspace x nonspace
                    callback(data, g1, g2);
                }
            }
        }
        internal void CheckNotLocked()
        {
        }

        internal static void collideAABBs(Geom g1, Geom g2, object data,
                                   Action<object, Geom, Geom> callback)
        {
            // Geoms attached to the same non-null body never collide; two bodiless geoms are still
            // tested.
            if (g1.body == g2.body && g1.body != null)
                return;
            // no contacts if both geoms are on the same body

            if (g1.aabb.Min.X > g2.aabb.Max.X || g1.aabb.Max.X < g2.aabb.Min.X
            || g1.aabb.Min.Y > g2.aabb.Max.Y || g1.aabb.Max.Y < g2.aabb.Min.Y
            || g1.aabb.Min.Z > g2.aabb.Max.Z || g1.aabb.Max.Z < g2.aabb.Min.Z)
                return;
            // Comparisons are strict, so boxes that only touch count as overlapping: X ranges
            // [0,1] and [1,2] reach here.
            callback(data, g1, g2);
        }

        protected int lock_count;

        /// <summary>
        /// Returns the new member's index, the last list position; the first add returns 0.
        /// Duplicates are not checked.
        /// </summary>
        internal virtual int Add(Geom g)
        {
            this.geoms.Add(g);
            return (this.geoms.Count - 1);
        }
        /// <summary>
        /// List.Remove drops only the first matching entry and does nothing if g is absent.
        /// </summary>
        internal virtual void Remove(Geom g)
        {
            this.geoms.Remove(g);
        }

        public List<Geom> geoms = new List<Geom>();

        internal abstract void dirty(Geom g);


        /// <summary>
        /// Updates each member in place; nested spaces recurse through their own Update.
        /// </summary>
        public override void Update()
        {
            int i;
            int n;
            n = geoms.Count;
            for (i = 0; i < n; i++)
            {
                if (geoms[i] != null)
                    geoms[i].Update();
            }
        }
    }
}
