/*
 * MenuSound counts a sound's duration down through Update. SoundInstancer hands out its five
 * pre-made instances of one effect in rotation (0, 1, 2, 3, 4, 0, and so on). A sixth request gets
 * the first instance back, so a volume set through MenuSound also affects whoever shares it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace GalteZo
{
    class MenuSound
    {
        SoundEffectInstance sound;
        internal float time;

        internal MenuSound(SoundInstancer sound, float Volume)
        {
            this.sound = sound.GetInstance();
            this.sound.Volume = Volume;
            time = sound.Duration;
        }

        internal MenuSound(SoundEffect sound, float Volume)
        {
            this.sound = sound.CreateInstance();
            this.sound.Volume = Volume;
            time = (float)sound.Duration.TotalSeconds;
        }

        internal void Update(float deltaTime)
        {
            time -= deltaTime;
        }

        internal void Play()
        {
            sound.Play();
        }

        internal bool Finished
        {
            // Strictly below zero, independent of actual playback. A 0.5 s sound updated in 0.25 s
            // steps goes 0.25, 0, then -0.25, so it reads Finished only after the third update.
            get { return time < 0; }
        }
    }

    class SoundInstancer
    {
        int currentInstance;
        SoundEffectInstance[] instances = new SoundEffectInstance[5];
        float duration;

        internal float Duration
        {
            get { return duration; }
        }

        internal SoundInstancer(SoundEffect sound)
        {
            duration = (float)sound.Duration.TotalSeconds;
            for (int i = 0; i < instances.Length; i++)
            {
                instances[i] = sound.CreateInstance();
            }
        }

        internal SoundEffectInstance GetInstance()
        {
            SoundEffectInstance temp = instances[currentInstance];
            currentInstance++;
            currentInstance %= instances.Length;
            return temp;
        }
    }
}
