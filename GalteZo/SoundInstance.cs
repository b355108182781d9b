using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework;
namespace GalteZo
{
    public enum SoundEnum {
        MultiChoice_ChangeValue_Small,
        MultiChoice_ChangeValue_Small2,
        MultiChoice_ChangeValue_Big,
        Menu_ChangeFocus,
        Voice_CheckPoint,
        NUM
    }
}

namespace GalteZo
{
    // A playing copy of a Sound: the engine feeds its PCM buffer from position on.
    class SoundInstance
    {
        internal int position;
        internal byte[] Buffer;

        internal SoundInstance(Sound sound)
        {
            // Shares the Sound's array rather than copying it, so Amplify on the Sound changes
            // what this instance plays. position starts at 0.
            Buffer = sound.buffer;
        }
    }
}
