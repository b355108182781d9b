/*
 * Reads a ModelInfo as the bind pose, absolute transforms, parent index table, frame infos,
 * skinning flag, shadow flag and color, in that order. The ModelInfo constructor then computes
 * inverse bind poses, builds the bone name map and links each frame to the model.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace GalteZo.SkinnedModel
{
    public class ModelInfoReader : ContentTypeReader<ModelInfo>
    {

        protected override ModelInfo Read(ContentReader input, ModelInfo existingInstance)
        {
            IList<Matrix> bindPose = input.ReadObject<IList<Matrix>>();
            IList<Matrix> absoluteTransform = input.ReadObject<IList<Matrix>>();
            IList<int> skeletonHierarchy = input.ReadObject<IList<int>>();
            IList<FrameInfo> frameInfo = input.ReadObject<IList<FrameInfo>>();
            bool skinning = input.ReadObject<bool>();
            bool receiveShadows = input.ReadObject<bool>();
            Color color = input.ReadObject<Color>();
            return new ModelInfo(bindPose, absoluteTransform,
                                 skeletonHierarchy, frameInfo, skinning, receiveShadows, color);
        }
    }
}
