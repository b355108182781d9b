/*
 * Reads one Keyframe as a bone index, a time and a transform matrix, in exactly the order the
 * content writer emits them.
 */
using System;
using Microsoft.Xna.Framework.Content;

namespace GalteZo.SkinnedModel
{
    public class KeyframeReader : ContentTypeReader<Keyframe>
    {
        protected override Keyframe Read(ContentReader input, Keyframe existingInstance)
        {
            int bone = input.ReadObject<int>();
            TimeSpan time = input.ReadObject<TimeSpan>();
            Microsoft.Xna.Framework.Matrix transform = input.ReadObject<Microsoft.Xna.Framework.Matrix>();
            return new Keyframe(bone, time, transform);
        }
    }
}
