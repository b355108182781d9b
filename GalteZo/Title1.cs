/*
 * Animated title screen: the logo, version text and "PRESS START" button spring in from the right
 * and bounce into place. Update moves them on update thread 0, and DrawB reads the same state,
 * with both locking the background texture. Input from any of the four pads is accepted once the
 * screen has been up long enough. That pad becomes the default player, user settings are loaded if
 * needed, and the game moves on to the next title screen.
 */
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;

namespace GalteZo
{
	class Title1 : Menu
	{
		/// <summary>
		/// Seconds before a start press is accepted, and the wait after loading user settings
		/// before changing screens.
		/// </summary>
		const float WAITTIME1 = 1.5f;
		const float WAITTIME2 = 0.05f;

		StringBuilder version = new StringBuilder("V 1.05");

		Texture2D background;
		Texture2D mxhd;

		/// <summary>
		/// Horizontal offset of the animated elements; it starts at 848 pixels and settles toward
		/// 0.
		/// </summary>
		float pos = 848.0f;
		float vel;
		float acc;

		Tunable Spring = TunableManager.Add("MenuSpring", 1.0f);
		Tunable Rebound = TunableManager.Add("MenuRebound1", 1.0f);

		float time;

		internal override void Load(int numUpdateThreads)
		{
			base.Load(numUpdateThreads);

			background = tf.SafeLoad<Texture2D>("Textures/Interface/screen1");
			mxhd = tf.SafeLoad<Texture2D>("Textures/Interface/mxhd");

			buttons.Add(new Button(tf, "PRESS START", delegate { }, false));

			foreach (Button button in buttons)
			{
				// y 1000 places the button off the visible layout until Update positions it.
				button.Position = new Vector2(RenderWindowWidth / 2 - button.Width / 2 + pos, 1000.0f);
				button.HasFocus = true;
			}

			// Add sounds
			MenuSound sound = new MenuSound(tf.SafeLoad<SoundEffect>("Sound/Interface/MXHD_Logo"), tf.userChoice.VolumeInterface);
			sound.time *= 0.5f;
			AddMenuSound(sound);

			// Music starts only if nothing is playing, so returning to this screen does not
			// restart the track; it then loops.
			if (MediaPlayer.State != MediaState.Playing)
			{
				MediaPlayer.Play(tf.SafeLoad<Song>("Sound/Music/Dirty lifestyle"));
				MediaPlayer.IsRepeating = true;
				MediaPlayer.Volume = tf.userChoice.VolumeMusic;
			}
		}

		internal override void Unload()
		{
		}

		internal override void Update(float deltaTime, int threadId)
		{
			base.Update(deltaTime, threadId);

			if (threadId == 0)
			{
				// The lock keeps DrawB from reading pos and the button positions halfway through
				// an update.
				lock (background)
				{
					// Spring pulls pos toward 0. The velocity uses the average of old and new
					// values, a trapezoidal step: with Spring 1 and dt 0.016, the first step gives
					// vel -13.57 and moves pos from 848 to about 847.89.
					acc = Spring * (0.0f - pos);
					float prevVel = vel;
					vel += acc * deltaTime;
					pos += (vel + prevVel) * deltaTime * 0.5f;
					float y = 440.0f;
					// Crossing zero mirrors the position and reverses the velocity scaled by
					// Rebound, which makes the bounce; a Rebound below 1 would lose energy each
					// hit.
					if (pos < 0.0f)
					{
						pos = -pos;
						vel = -Rebound * vel;
					}
					foreach (Button button in buttons)
					{
						button.Position = new Vector2(RenderWindowWidth / 2 - button.Width / 2 + pos, y);
						y += 80;
					}
				}

				time += deltaTime;
			}
		}

		internal override void DrawB()
		{
			lock (background)
			{
				tf.spriteBatch.Draw(background, new Vector2(0, 0), null, Color.White);
				tf.spriteBatch.Draw(mxhd, new Vector2((RenderWindowWidth - 864) / 2 + pos, 200), Color.White);
				foreach (Button button in buttons)
				{
					button.Draw();
				}
				tf.DrawText(version, new Vector2(800 + pos, 380), Color.White, FontEnum.Eurostile_Medium, Color.Black, 1, 0);
				tf.FlushText();
			}
		}

		internal override bool UpdateControls(float deltaTime)
		{
			if (start)
			{
				if (AllMenuSoundsPlayed)
				{
					// The first pass after the sounds loads settings and restarts the timer. A
					// later pass changes screen once WAITTIME2 has elapsed.
					if (!tf.userChoice.Loaded)
					{
						tf.userChoice.Load(tf.PlayerName);
						time = 0.0f;
					}
					else
					{
						if (time > WAITTIME2)
						{
							tf.Recreate(new Title2());
						}
					}
				}
			}
			else
			{
				// All four pads are polled, and whichever presses Start or A becomes the default
				// pad for later screens.
				for (PlayerIndex playerIndex = PlayerIndex.One; playerIndex <= PlayerIndex.Four; playerIndex++)
				{
					GamePadState2 state = tf.GamePad2.GetState(playerIndex);
					if (state.IsButtonJustPressed(Buttons2.Start) || state.IsButtonJustPressed(Buttons2.A))
					{
						if (time > WAITTIME1)
						{
							tf.GamePad2.DefaultPlayerIndex = playerIndex;
							start = true;
						}
					}
				}
			}

			return true;
		}
	}
}
