/*
 * Numbers the geom kinds from Sphere = 0 upward. Later names alias existing values instead of
 * adding new ones.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode
{
    public enum Class
    {
        Invalid = -1,
        Sphere = 0, Box, Plane, Ray, Cone, TriMesh,
        TerrainZ, TerrainY, TerrainTrackAndPerimeterZ, TerrainTrackAndPerimeterY,
        Transform,
        /// <summary>
        /// SimpleSpace equals FirstSpace and QuadTreeSpace equals LastSpace, so a range test
        /// between them covers both spaces.
        /// </summary>
        FirstSpace, SimpleSpace = FirstSpace, QuadTreeSpace, LastSpace = QuadTreeSpace,
        // aliases used by Geom.initColliders()
        Heightfield = TerrainZ, HeightfieldY = TerrainY,
        TrackTerrainAndPerimeter = TerrainTrackAndPerimeterZ, TrackTerrainAndPerimeterY = TerrainTrackAndPerimeterY,
    }
}
