/*
 * Shared pieces for menus: callback delegates, a three-state button value, the abstract button
 * list, and the Choice and Control base types.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;

namespace GalteZo {
    delegate void ChoiceAction(Choice choice);
    delegate void ButtonAction();

    /// <summary>
    /// Released is 0, so freshly allocated state arrays start released.
    /// </summary>
    enum ButtonState2 { Released, Pressed, JustPressed };
    /// <summary>
    /// The order matches the button table in GamePad2. NUM (16) sizes each player's state array.
    /// </summary>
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

namespace GalteZo {
    using System.Text;

    /// <summary>
    /// A menu option: display text, an integer value passed to callbacks, and an optional payload
    /// such as a track capture texture.
    /// </summary>
    class Choice {
        internal int value;
        internal object data;
        internal StringBuilder stringBuilder;

        internal Choice(string text, int value) : this(text, value, null) { }
        internal Choice(string text, int value, object data) {
            stringBuilder = new StringBuilder(text);
            this.value = value;
            this.data = data;
        }
    }

    /// <summary>
    /// Base of drawable menu items. Width and Height come from the background texture, so one must
    /// be set before they are read.
    /// </summary>
    abstract class Control {
        internal GalteZo tf;
        internal Texture2D background;
        internal StringBuilder stringBuilder = new StringBuilder();
        internal Vector2 position;
        internal float time;

        /// <summary>
        /// Replaces the text in place, reusing the same builder.
        /// </summary>
        internal string Text { set { stringBuilder.Clear(); stringBuilder.Append(value); } }
        internal Vector2 Position { get { return position; } set { position = value; } }
        internal int Width { get { return background.Width; } }
        internal int Height { get { return background.Height; } }

        internal virtual void Update(float deltaTime) { time += deltaTime; }
        internal abstract void Draw();
    }
}
