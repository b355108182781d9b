/*
 * Holds one animation as a list of per-bone keyframe lists and a total duration, as built by
 * AnimationReader. It also has playback fields (speed, id, flags) that keep their defaults here.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace GalteZo.SkinnedModel
{
    public class Animation
    {
        public List<Keyframe[]> poses;
        public List<BoneAnimation> boneAnimations;
        public TimeSpan duration;
        public bool trick = true;
        public bool turnHandleBar = false;
        public float speed = 1.0f;
        public int nId = -1;

        public Animation()
        {
        }

        public Animation(List<BoneAnimation> boneAnimations, TimeSpan duration)
        {
            this.duration = duration;
            this.boneAnimations = boneAnimations;
        }
    }
}
