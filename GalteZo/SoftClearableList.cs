/*
 * Object pools that are reset instead of emptied. GetInstance hands out the next pooled item and
 * creates one only when every existing item is already out. Clear rewinds the cursor, so the next
 * round reuses the same objects without allocating. DynamicSounds does the same for dynamic sound
 * instances and stops each handed-out instance on Clear. SoundEngine owns one pool of emitters and
 * one of mono sounds, and clears both together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GalteZo
{
    public class SoftClearableList<T> where T: new()
    {
        protected int current;
        protected List<T> list = new List<T>();
        /// <summary>
        /// After three calls and a Clear, the next three calls return those same three objects, and
        /// a fourth call allocates a new one.
        /// </summary>
        public T GetInstance()
        {
            if (current == list.Count)
                list.Add(New());
            T sound = list[current];
            current++;
            return sound;
        }
        protected virtual T New()
        {
            // default(T) is non-null only for value types, so those are returned as default
            // values. Reference types are built with new T().
            if (default(T) != null)
                return default(T);
            else
                return new T();
        }
        public virtual void Clear()
        {
            current = 0;
        }
    }
    public class DynamicSoundEffectInstance2
    {
        public DynamicSoundEffectInstance sound;
    }
    public class DynamicSounds
    {
        protected int current;
        protected List<DynamicSoundEffectInstance> list = new List<DynamicSoundEffectInstance>();

        int sampleRate;
        AudioChannels audioChannels;
        SoundEngine soundEngine;


        public DynamicSounds(SoundEngine soundEngine, int sampleRate, AudioChannels audioChannels)
        {
            this.soundEngine = soundEngine;
            this.sampleRate = sampleRate;
            this.audioChannels = audioChannels;
        }
        public DynamicSoundEffectInstance GetInstance()
        {
            if (current == list.Count)
                list.Add(New());
            DynamicSoundEffectInstance sound = list[current];
            current++;
            return sound;
        }
        protected DynamicSoundEffectInstance New()
        {
            // Each new instance uses SoundEngine.SampleRate (22050 Hz) and mono.
            return new DynamicSoundEffectInstance(SoundEngine.SampleRate, AudioChannels.Mono);
        }
        public void Clear()
        {
            // Only instances handed out since the last Clear are stopped, since only those can be
            // playing.
            for (int i = 0; i < current; i++)
            {
                list[i].Stop();
            }
            current = 0;
        }
    }

    public class SoundEngine
    {
        public const int SampleRate = 22050;
        public DynamicSounds MonoSounds; 
        public SoftClearableList<AudioEmitter> Emitters=new SoftClearableList<AudioEmitter>();
        
        public SoundEngine()
        {
            MonoSounds = new DynamicSounds(this, SoundEngine.SampleRate, AudioChannels.Mono);
        }

        public void Clear()
        {
            //AudioListeners just need to be 1 instance without sounds so doesn't need resetting
            Emitters.Clear();
            MonoSounds.Clear();
        }   
    }
}
