/*
 * Menu screen that sets four volume levels in 10 percent steps and applies changes to the shared
 * user choices as each option changes. Load records the current levels, then builds the option
 * rows and lays them out. UpdateControls confirms with A or Start, or restores the recorded levels
 * with B or Back. Either way it waits for the menu sounds to finish before returning to the
 * options menu.
 */
namespace GalteZo
{
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Audio;
	using Microsoft.Xna.Framework.Graphics;
	using Microsoft.Xna.Framework.Input;
	using Microsoft.Xna.Framework.Media;

	class SoundOptions : Menu
	{
		Texture2D background;
		/// <summary>
		/// Values recorded at Load so that cancelling can restore them.
		/// </summary>
		int volumeInterface;
		int volumeVoice;
		int volumeMusic;
		int volumeBikeEngines;

		internal override void Load(int numUpdateThreads)
		{
			base.Load(numUpdateThreads);

			background = tf.SafeLoad<Texture2D>("Textures/Interface/options");

			title = new Label(tf, "SOUND OPTIONS");

			volumeInterface = tf.userChoice.volumeInterface;
			volumeVoice = tf.userChoice.volumeVoice;
			volumeMusic = tf.userChoice.volumeMusic;
			volumeBikeEngines = tf.userChoice.volumeBikeEngines;

			// The choice values 0 to 10 are the stored levels, and each step is shown as 10
			// percent.
			Choice[] choices = new Choice[] {
				new Choice("0 %", 0), 
				new Choice("10 %", 1), 
				new Choice("20 %", 2), 
				new Choice("30 %", 3), 
				new Choice("40 %", 4), 
				new Choice("50 %", 5), 
				new Choice("60 %", 6), 
				new Choice("70 %", 7), 
				new Choice("80 %", 8),
				new Choice("90 %", 9), 
				new Choice("100 %", 10) 
			};
			buttons.Add(new MultiChoice(tf, "INTERFACE", choices,
				delegate(Choice choice)
				{
					tf.userChoice.volumeInterface = choice.value;
				}, volumeInterface, false));
			buttons.Add(new MultiChoice(tf, "VOICE", choices,
				delegate(Choice choice)
				{
					// Besides storing the level, this plays a voice sample at the new volume as a
					// preview.
					tf.userChoice.volumeVoice = choice.value;
					SoundEffectInstance instance = tf.GetSoundInstancer(SoundEnum.Voice_CheckPoint).GetInstance();
					instance.Volume = tf.userChoice.VolumeVoice;
					instance.Play();
				}, volumeVoice, false));
			buttons.Add(new MultiChoice(tf, "MUSIC", choices,
				delegate(Choice choice)
				{
					tf.userChoice.volumeMusic = choice.value;
					// Music volume is applied live so the change can be heard while choosing.
					MediaPlayer.Volume = tf.userChoice.VolumeMusic;
				}, volumeMusic, false));
			buttons.Add(new MultiChoice(tf, "BIKE ENGINES", choices,
				delegate(Choice choice)
				{
					tf.userChoice.volumeBikeEngines = choice.value;
				}, volumeBikeEngines, false));
			buttons.Add(new Button(tf, "OK",
				delegate
				{
					start = true;
				}, false));

			// Lay menu out
			int startY = 100;
			// Vertical layout: title at y 100, the four volume rows at 250, 330, 410 and 490, then
			// OK at 600 after an extra 30-pixel gap.
			title.Position = new Vector2(RenderWindowWidth / 2 - title.Width / 2, startY);
			startY += 80 + 70;
			Button button = null;
			// The first four buttons are the volume rows, in the order added above; index 4 is OK.
			for (int i = 0; i < 4; i++)
			{
				button = buttons[i];
				button.Position = new Vector2(RenderWindowWidth / 2 - button.Width / 2, startY);
				startY += 80;
			}
			startY += 30;
			button = buttons[4];
			button.Position = new Vector2(RenderWindowWidth / 2 - button.Width / 2, startY);

			AddMenuSound(new MenuSound(tf.SafeLoad<SoundEffect>("Sound/Voice/Make your choice B"), tf.userChoice.VolumeVoice));
		}

		internal override void Unload()
		{
		}

		internal override void Update(float deltaTime, int threadId)
		{
			base.Update(deltaTime, threadId);
		}

		internal override void DrawB()
		{
			tf.spriteBatch.Draw(background, new Vector2(), null, Color.White);
			title.Draw();
			foreach (Button button in buttons)
			{
				button.Draw();
			}
		}

		internal override bool UpdateControls(float deltaTime)
		{
			base.UpdateControls(deltaTime);

			if (start)
			{
				// Leaving waits until every registered menu sound has played, so the voice prompt
				// is not cut off.
				if (AllMenuSoundsPlayed)
				{
					tf.Recreate(new Options());
				}
			}
			else
			{
				// Without window focus the empty state is used, so no presses register.
				GamePadState2 state = GamePadState2.Empty;
				if (tf.HasFocus)
				{
					state = tf.GamePad2.GetState();
				}
				if (state.IsButtonJustPressed(Buttons2.A) || state.IsButtonJustPressed(Buttons2.Start))
				{
					MediaPlayer.Volume = tf.userChoice.VolumeMusic;

					start = true;
				}

				if (state.IsButtonJustPressed(Buttons2.B) || state.IsButtonJustPressed(Buttons2.Back))
				{
					// Cancelling writes back the values recorded at Load and reapplies the music
					// volume, undoing live changes.
					tf.userChoice.volumeInterface = volumeInterface;
					tf.userChoice.volumeVoice = volumeVoice;
					tf.userChoice.volumeMusic = volumeMusic;
					tf.userChoice.volumeBikeEngines = volumeBikeEngines;
					MediaPlayer.Volume = tf.userChoice.VolumeMusic;

					start = true;
				}
			}

			return true;
		}
	}
}
