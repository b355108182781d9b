/*
 * Turns XNA pad, keyboard, mouse and touch input into per-frame snapshot structs. GamePad2 polls
 * the four pads and, for player one, merges the keyboard in. It keeps a three-state value per
 * button, Released, Pressed or JustPressed, by comparing each poll with the previous one. Init
 * must run once before Update, because it allocates the button arrays that Update writes into.
 * Keyboard2 splits sampling, done on the render thread, from advancing the current and previous
 * pair, done on the update thread. Mouse2 and TouchPanel2 keep the last position and a per-update
 * tap flag.
 */
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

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

namespace GalteZo {
    using Microsoft.Xna.Framework.Input.Touch;

    public struct GamePadState2 {
        /// <summary>
        /// Default-valued: its button array is null, so both queries below return false.
        /// </summary>
        public static readonly GamePadState2 Empty = new GamePadState2();
        internal ButtonState2[] buttons;
        public GamePadThumbSticks2 ThumbSticks;
        public GamePadTriggers2 Triggers;

        /// <summary>
        /// Pressed and JustPressed both count as held.
        /// </summary>
        public bool IsButtonPressed(Buttons2 button) { return buttons != null && buttons[(int)button] != ButtonState2.Released; }
        public bool IsButtonJustPressed(Buttons2 button) { return buttons != null && buttons[(int)button] == ButtonState2.JustPressed; }
    }

    // The pads of the four players; on a PC the keyboard stands for the first pad: the arrows are its left stick (steering, balance)
    // and the numeric keypad its D-pad (tricks, in a race).
    public class GamePad2 {
        /// <summary>
        /// Same order as Buttons2, so index b is both this pad button and (int)Buttons2.
        /// Buttons2.NA has no entry here and stays Released.
        /// </summary>
        static readonly Buttons[] padButtons = { Buttons.A, Buttons.B, Buttons.Back, Buttons.LeftShoulder, Buttons.LeftStick, Buttons.RightShoulder,
            Buttons.RightStick, Buttons.Start, Buttons.X, Buttons.Y, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight, Buttons.DPadUp };
        /// <summary>
        /// Keys for the button at the same index. Stick clicks have none, and Escape counts as both
        /// B and Back.
        /// </summary>
        static readonly Keys[][] buttonKeys = { new[] { Keys.Space }, new[] { Keys.Escape, Keys.Back }, new[] { Keys.Escape }, new[] { Keys.LeftShift },
            new Keys[0], new[] { Keys.RightShift }, new Keys[0], new[] { Keys.Enter }, new[] { Keys.X }, new[] { Keys.Y },
            new[] { Keys.NumPad2 }, new[] { Keys.NumPad4 }, new[] { Keys.NumPad6 }, new[] { Keys.NumPad8 } };
        /// <summary>
        /// One snapshot per PlayerIndex, 0 to 3.
        /// </summary>
        GamePadState2[] states = new GamePadState2[4];

        public PlayerIndex DefaultPlayerIndex { get; set; }

        public void Init() {
            for (int i = 0; i < states.Length; i++) {
                // Buttons2.NUM is 16 entries, all Released at first.
                states[i].buttons = new ButtonState2[(int)Buttons2.NUM];
            }
        }

        public void Update() {
            KeyboardState keyboard = Keyboard.GetState();
            for (int i = 0; i < states.Length; i++) {
                GamePadState pad = GamePad.GetState((PlayerIndex)i);
                bool useKeyboard = i == (int)PlayerIndex.One;
                for (int b = 0; b < padButtons.Length; b++) {
                    bool pressed = pad.IsButtonDown(padButtons[b]);
                    if (useKeyboard) {
                        foreach (Keys key in buttonKeys[b]) pressed |= keyboard.IsKeyDown(key);
                    }
                    // Not down gives Released. Down after Released gives JustPressed for exactly
                    // one update, and down after that gives Pressed.
                    states[i].buttons[b] = !pressed ? ButtonState2.Released : states[i].buttons[b] == ButtonState2.Released ? ButtonState2.JustPressed : ButtonState2.Pressed;
                }
                states[i].ThumbSticks.Left = pad.ThumbSticks.Left;
                states[i].ThumbSticks.Right = pad.ThumbSticks.Right;
                states[i].Triggers.Left = pad.Triggers.Left;
                states[i].Triggers.Right = pad.Triggers.Right;
                if (useKeyboard) {
                    // Keys are added to the pad's stick value without clamping. A pad at (0.5, 0)
                    // with Right held gives (1.5, 0).
                    states[i].ThumbSticks.Left += Axis(keyboard, Keys.Left, Keys.Right, Keys.Down, Keys.Up);
                    states[i].ThumbSticks.Right += Axis(keyboard, Keys.J, Keys.L, Keys.K, Keys.I);
                    // S and W press the left and right triggers fully, overriding the pad's value.
                    if (keyboard.IsKeyDown(Keys.S)) states[i].Triggers.Left = 1;
                    if (keyboard.IsKeyDown(Keys.W)) states[i].Triggers.Right = 1;
                }
            }
        }

        static Vector2 Axis(KeyboardState keyboard, Keys left, Keys right, Keys down, Keys up) {
            // Each component is -1, 0 or 1. Holding both opposite keys gives 0.
            return new Vector2((keyboard.IsKeyDown(right) ? 1 : 0) - (keyboard.IsKeyDown(left) ? 1 : 0), (keyboard.IsKeyDown(up) ? 1 : 0) - (keyboard.IsKeyDown(down) ? 1 : 0));
        }

        public GamePadState2 GetState() { return GetState(DefaultPlayerIndex); }
        /// <summary>
        /// Returns a copy of the struct, but the copy shares the buttons array, so a later Update
        /// changes what it reports.
        /// </summary>
        public GamePadState2 GetState(PlayerIndex playerIndex) { return states[(int)playerIndex]; }
    }

    public struct KeyboardState2 {
        public static readonly KeyboardState2 Empty = new KeyboardState2();
        /// <summary>
        /// current and previous are the last two samples taken by the update thread.
        /// </summary>
        internal KeyboardState current, previous;

        public bool IsKeyPressed(Keys key) { return current.IsKeyDown(key); }
        /// <summary>
        /// True only for the update in which the key's sample changes from up to down.
        /// </summary>
        public bool IsKeyJustPressed(Keys key) { return current.IsKeyDown(key) && !previous.IsKeyDown(key); }
    }

    public class Keyboard2 {
        KeyboardState sampled;
        KeyboardState2 state;

        /// <summary>
        /// Only samples here; the value takes effect at the next update-thread call.
        /// </summary>
        public void UpdateFromRenderThread() { sampled = Keyboard.GetState(); }
        public void UpdateFromUpdateThread() {
            state.previous = state.current;
            state.current = sampled;
        }
        public KeyboardState2 GetState() { return state; }
    }

    public struct MouseState2 {
        /// <summary>
        /// Reads -1, -1 until Update has run once.
        /// </summary>
        public static readonly MouseState2 Empty = new MouseState2 { X = -1, Y = -1 };
        public int X, Y;
    }

    public class Mouse2 {
        MouseState2 state = MouseState2.Empty;

        public void Update() {
            MouseState mouse = Mouse.GetState();
            state.X = mouse.X;
            state.Y = mouse.Y;
        }
        public MouseState2 GetState() { return state; }
    }

    public class TouchPanel2 {
        public bool JustTapped;
        public Vector2 Position;

        public void Update(float deltaTime) {
            // The flag lasts for one update. If several touches begin at once, Position keeps the
            // last one found.
            JustTapped = false;
            foreach (TouchLocation touch in TouchPanel.GetState()) {
                if (touch.State == TouchLocationState.Pressed) {
                    JustTapped = true;
                    Position = touch.Position;
                }
            }
        }
    }
}
