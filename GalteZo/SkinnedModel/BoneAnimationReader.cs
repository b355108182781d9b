/*
 * Reads a BoneAnimation as a bone name string followed by its keyframe list, matching the order
 * the content writer emits them in.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;

namespace GalteZo.SkinnedModel
{
    public class BoneAnimationReader : ContentTypeReader<BoneAnimation>
    {
        protected override BoneAnimation Read(ContentReader input, BoneAnimation existingInstance)
        {
            string boneName = input.ReadObject<string>();
            List<Keyframe> keyframes = input.ReadObject<List<Keyframe>>();
            return new BoneAnimation(boneName, keyframes);
        }
    }
}
