using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using MDE;

namespace GalteZo {
    public struct GamePadThumbSticks2 {
        public Vector2 Left;
        public Vector2 Right;
    }
    public struct GamePadTriggers2 {
        // Gets the state of the left trigger on a game pad.
        public float Left;
        // Gets the state of the right trigger on a game pad.
        public float Right;
    }
}
