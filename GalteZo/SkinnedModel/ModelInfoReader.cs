using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace GalteZo.SkinnedModel
{
    public class ModelInfoReader : ContentTypeReader<ModelInfo>
    {

        protected override ModelInfo Read(ContentReader input, ModelInfo existingInstance)
        {
            IList<Matrix> concatenatedTransformMatrices = input.ReadObject<IList<Matrix>>();
            IList<Matrix> inverseBindPoseMatrices = input.ReadObject<IList<Matrix>>();
            IList<int> skeletonHierarchy = input.ReadObject<IList<int>>();
            IList<FrameInfo> frameInfo = input.ReadObject<IList<FrameInfo>>();
            bool skinning = input.ReadObject<bool>();
            bool receiveShadows = input.ReadObject<bool>();
            Color theColor = input.ReadObject<Color>();
            return new ModelInfo(concatenatedTransformMatrices, inverseBindPoseMatrices,
                                 skeletonHierarchy, frameInfo, skinning, receiveShadows, theColor);
        }
    }
}
