/*
 * Deserializes an Animation by reading the duration first and then the bone animation list. The
 * content writer must emit them in the same order. Any existing instance is ignored.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;

namespace GalteZo.SkinnedModel
{
    public class AnimationReader : ContentTypeReader<Animation>
    {
        protected override Animation Read(ContentReader input, Animation existingInstance)
        {
            TimeSpan duration = input.ReadObject<TimeSpan>();
            List<BoneAnimation> boneAnimations = input.ReadObject<List<BoneAnimation>>();

            return new Animation(boneAnimations, duration);
        }
    }
}
