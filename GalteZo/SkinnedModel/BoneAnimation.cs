/*
 * Pairs a bone name with its keyframe list. An Animation keeps one of these for each animated
 * bone.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace GalteZo.SkinnedModel
{
    public class BoneAnimation 
    {
        public string name;
        public List<Keyframe> keyframes;

        public BoneAnimation(string name, List<Keyframe> keyframes)
        {
            this.name = name;
            this.keyframes = keyframes;
        }
    }
}
