/*
 * Enumerations of fonts, render modes and shadow-map slots, and the vertex layout of a particle.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using GalteZo.SkinnedModel;
using Microsoft.Xna.Framework.Graphics.PackedVector;
namespace GalteZo {
    public enum FontEnum {
        Small,
        Digital_Small,
        Digital_Big,
        GunPlay_Small,
        GunPlay_Big,
        GunPlay_Huge,
        Eurostile_Small,
        Eurostile_Medium,
        Eurostile_Big,
        NUM
    };

    public enum RenderType2 {
        Plain,
        WireFrame,
        Physics,
        Terrain
    };

    /// <summary>
    /// NUMSTATIC and DynamicObjects are both 2, so the dynamic slot follows the two static ones.
    /// SM_DYNAMIC aliases UNKNOWN (-1) and SM_STATIC aliases MainTrack (0).
    /// </summary>
    public enum ShadowMapEnum {
        UNKNOWN = -1,
        MainTrack = 0,
        Perimeter = 1,
        NUMSTATIC = 2,
        DynamicObjects = 2,
        NUM = 3,
        SM_DYNAMIC = UNKNOWN,
        SM_STATIC = MainTrack
    };

    /// <summary>
    /// A particle holds its current and previous position, a time and an angle.
    /// </summary>
    struct ParticleVertex {
        internal Vector3 position;
        internal Vector3 prevPosition;
        internal float time;
        internal float angle;
    };
}
