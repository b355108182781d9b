/*
 * Keeps child geoms in a flat list and tests every enabled pair, so cost grows with the square of
 * the member count. Both collision entry points first run cleanGeoms, which recurses into nested
 * spaces, and then pass pairs to Space.collideAABBs for the box and same-body filter. lock_count
 * is raised only while a pass runs.
 */
using Ode;
using System;
namespace Ode
{
    public class SimpleSpace : Space
    {
        public SimpleSpace(Space space)
            : base(space)
        {
            type = Class.FirstSpace;
        }
        /// <summary>
        /// Nested spaces are cleaned before their own Clean call, so members are handled
        /// depth-first.
        /// </summary>
        internal override void cleanGeoms()
        {
            int i;
            int n;
            lock_count++;
            n = this.geoms.Count;
            i = 0;
            while (i < n)
            {
                {
                    Geom g = geoms[i];
                    if (g.IsSpace)
                        ((Space)g).cleanGeoms();
                    g.Clean();
                }
                ++i;
            }
            
            lock_count--;
        }

        public override void Collide(object data, System.Action<object, Geom, Geom> callback)
        {
            int i, j;
            int n;

            this.lock_count++;
            this.cleanGeoms();
            n = this.geoms.Count;
            for (i = 0; i < n; i++)
            {
                var g1 = this.geoms[i];
                if (g1.IsEnabled)
                {
                    // Starting at i + 1 visits each unordered pair once and never pairs a geom
                    // with itself; with 4 members that is 6 tests.
                    for (j = i + 1; j < n; j++)
                    {
                        var g2 = this.geoms[j];
                        if (g2.IsEnabled)
                            Space.collideAABBs(g1, g2, data, callback);
                    }
                }
            }


            this.lock_count--;
        }
        protected override void collide2(object data, Geom geom, System.Action<object, Geom, Geom> callback)
        {
            int i;
            int n;

            this.lock_count++;
            this.cleanGeoms();
            // The outside geom is not in this list, so cleanGeoms does not reach it; its box is
            // recomputed here before the overlap tests.
            geom.recomputeAABB();
            n = this.geoms.Count;
            for (i = 0; i < n; i++)
            {
                var g = geoms[i];
                if (g.IsEnabled)
                    Space.collideAABBs(g, geom, data, callback);
            }


            this.lock_count--;
        }

        public override float PointDepth(ref dVector3 q1)
        {
            return 0.0f;
        }

        internal override void dirty(Geom g)
        {

        }
    }
}
