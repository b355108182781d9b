/*
 * Which terrain a piece belongs to: the track, its surrounding perimeter, or both.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Audio;

namespace GalteZo {
    enum TerrainType { Track, Perimeter, TrackAndPerimeter }
}
