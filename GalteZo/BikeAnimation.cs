/*
 * Names the bike's animations. Values 0 to 5 are pose and steering clips. firstTrick and saranwrap
 * both equal 6, and superman and firstAirTrick both equal 14, so they mark where the trick clips
 * and the air tricks start. NUM follows no_nacnac and equals 22.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
namespace GalteZo
{
    enum BikeAnimation
    {
        Pose0,
        Left,
        Right,
        LeftStop,
        RightStop,
        stand,
        firstTrick,
        saranwrap = 6,
        lazyboy = 7,
        skurfer = 8,
        splits = 9,
        fishwrap = 10,
        Barney = 11,
        twist = 12,
        saranwrap2 = 13,
        superman = 14,
        firstAirTrick = 14,
        Doublecancan2 = 15,
        seatgrab = 16,
        splitsX = 17,
        CliffHanger = 18,
        tailgrab = 19,
        barhop = 20,
        no_nacnac = 21,
        NUM
    }
}
