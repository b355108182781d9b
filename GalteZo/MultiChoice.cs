/*
 * A button that steps through an array of Choice values instead of running an action. Each update,
 * moving right (the left stick crossing 0.5, Right or RightShoulder) advances index, and moving
 * left (crossing -0.5, Left or LeftShoulder) moves it back. At either end, index wraps when cycle
 * is set and is clamped otherwise. A wrap or normal move plays changeValue, and a clamp plays
 * valueNotChanged. choiceAction then receives the current choice, even when it did not change.
 * Draw shows the label at 30% of the width and the selected choice with arrows on both sides.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;

namespace GalteZo
{
    class MultiChoice : Button
    {
        protected ChoiceAction choiceAction;
        protected Choice[] choices;
        /// <summary>
        /// Keeps the previous stick X so only a crossing counts. Going from 0.3 to 0.8 steps once,
        /// and holding at 0.8 on the next frame does not step again.
        /// </summary>
        protected float previousThumbSticksLeftX;
        protected int index;
        protected bool cycle;
        internal SoundInstancer changeValue;
        internal SoundInstancer valueNotChanged;

        internal MultiChoice(GalteZo tf, string text, Choice[]  choices, ChoiceAction choiceAction, int index, bool cycle)
            : base(tf, text, null, false)
        {
            changeValue = tf.GetSoundInstancer(SoundEnum.MultiChoice_ChangeValue_Small);
            valueNotChanged = tf.GetSoundInstancer(SoundEnum.MultiChoice_ChangeValue_Small2);
            // This replaces the small texture the base loaded: an empty label keeps the small
            // background, and any label switches to the large one.
            if (text == "")
                this.background = tf.SafeLoad<Texture2D>("Textures/Interface/button_small");
            else
                this.background = tf.SafeLoad<Texture2D>("Textures/Interface/button_large");
            this.choiceAction = choiceAction;
            this.choices = choices;
            this.index = index;
            this.cycle = cycle;
        }
        internal int Index
        {
            get
            {
                return index;
            }
            set
            {
                index = TF.Clamp(0, value, choices.Length - 1);
            }
        }
        internal override bool UpdateControls(float deltaTime)
        {
            GamePadState2 gamePad = GamePadState2.Empty;
            if (tf.HasFocus)
                gamePad = tf.GamePad2.GetState();

            if ((previousThumbSticksLeftX < 0.5f && gamePad.ThumbSticks.Left.X > 0.5f)
                || gamePad.IsButtonJustPressed(Buttons2.Right) || gamePad.IsButtonJustPressed(Buttons2.RightShoulder))
            {
                index++;
                // With 3 choices at index 2, moving right gives 3. With cycle that becomes 0;
                // without it, index stays at 2 and the "not changed" sound plays.
                if (index > choices.Length - 1)
                {
                    if (cycle)
                    {
                        index = 0;
                        var instance = changeValue.GetInstance();
                        instance.Volume = tf.userChoice.VolumeInterface;
                        instance.Play();

                    }
                    else
                    {
                        index = choices.Length - 1;
                        var instance = valueNotChanged.GetInstance();
                        instance.Volume = tf.userChoice.VolumeInterface;
                        instance.Play();
                    }
                }
                else
                {
                    var instance = changeValue.GetInstance();
                    instance.Volume = tf.userChoice.VolumeInterface;
                    instance.Play();
                }
                // Called even when the index was clamped, so the action must handle receiving the
                // same choice again.
                choiceAction(choices[index]);
            }
            else
            if ((previousThumbSticksLeftX > -0.5f && gamePad.ThumbSticks.Left.X < -0.5f)
                || gamePad.IsButtonJustPressed(Buttons2.Left) || gamePad.IsButtonJustPressed(Buttons2.LeftShoulder))
            {
                index--;
                if (index < 0)
                {
                    if (cycle)
                    {
                        index = choices.Length - 1;
                        var instance = changeValue.GetInstance();
                        instance.Volume = tf.userChoice.VolumeInterface;
                        instance.Play();
                    }
                    else
                    {
                        index = 0;
                        var instance = valueNotChanged.GetInstance();
                        instance.Volume = tf.userChoice.VolumeInterface;
                        instance.Play();
                    }
                }
                else
                {
                    var instance = changeValue.GetInstance();
                    instance.Volume = tf.userChoice.VolumeInterface;
                    instance.Play();
                }
                choiceAction(choices[index]);
            }
            previousThumbSticksLeftX = gamePad.ThumbSticks.Left.X;
            // Always returns false, unlike Button, which returns true when its action runs.
            return false;
        }
        internal override void Draw()
        {
            // x is half the selected choice's text width. The choice is centred at Width * factor:
            // 0.75 beside a label, 0.5 when there is no label. For Width 400 and an 80-pixel
            // choice, it starts at 260, the left arrow ends 10 pixels before that, and the right
            // arrow begins at 350.
            int x = (int)(tf.TextSize(choices[index].stringBuilder, FontEnum.GunPlay_Big).X / 2.0f);
            float factor = 0.75f;
            if (this.stringBuilder.ToString()=="")
                factor = 0.5f;

            if (HasFocus)
            {
                Color c = new Color(1, 1, 1, (float)(0.5 * Math.Cos(time * 10.0f) + 0.5f));
                tf.spriteBatch.Draw(background, new Rectangle((int)position.X, (int)position.Y, Width, Height), Color.White);
                tf.spriteBatch.Draw(background, new Rectangle((int)position.X, (int)position.Y, Width, Height), c);
                tf.spriteBatch.Draw(left_arrow, new Rectangle((int)position.X + (int)(Width * factor) - x - left_arrow.Width - 10, (int)position.Y + 22, left_arrow.Width, left_arrow.Height), Color.White);
                tf.spriteBatch.Draw(right_arrow, new Rectangle((int)position.X + (int)(Width * factor) + x + 10, (int)position.Y + 22, right_arrow.Width, right_arrow.Height), Color.White);
            }
            else
            {
                tf.spriteBatch.Draw(background, new Rectangle((int)position.X, (int)position.Y, Width, Height), Color.White);
            }

            tf.spriteBatch.End();
            // The label is centred at 30% of the button's width, to the left of the choice.
            tf.DrawText(stringBuilder, position + new Vector2((int)(Width * 0.3f - tf.TextSize(stringBuilder, FontEnum.GunPlay_Big).X / 2.0f), 15), Color.Black, FontEnum.GunPlay_Big, Color.Black, 0, 0);
            tf.DrawText(choices[index].stringBuilder, position + new Vector2((int)(Width * factor) - x, 15), Color.Black, FontEnum.GunPlay_Big, Color.Black, 0, 0);
            tf.FlushText();
            tf.spriteBatch.Begin();
        }
    }
}
