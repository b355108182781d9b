using Microsoft.Xna.Framework;
using MDE;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using GalteZo.SkinnedModel;
using GalteZo.NeuralNetworks;

namespace GalteZo {
    public enum MouseButtons {
        Left,
        Middle,
        Right,
        X1,
        X2
    }
}
