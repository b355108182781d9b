using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using MDE;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;

namespace GalteZo {
    delegate void ChoiceAction(Choice choice);
    delegate void ButtonAction();

    enum ButtonState2 { Released, Pressed, JustPressed };
    public enum Buttons2 {
		A,
		B,
		Back,
		LeftShoulder,
        LeftStick,
		RightShoulder,
        RightStick,
        Start,
        X,
        Y,
        Down,
        Left,
        Right,
        Up,
        NA,
        NUM
    }
}
