using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework;
using GalteZo.NeuralNetworks;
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
