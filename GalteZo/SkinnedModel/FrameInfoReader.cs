/*
 * Deserializes one model frame. A leading flag says whether mesh data follows. If it does, the
 * vertices and per-part index lists are read, and collision is enabled for every part. Next come
 * four center/length pairs, then the name, the frame index and the vertex flag. parentInfo stays
 * null until the ModelInfo constructor links the frame.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;
using Ode;

namespace GalteZo.SkinnedModel
{
    public class FrameInfoReader : ContentTypeReader<FrameInfo>
    {

        protected override FrameInfo Read(ContentReader input, FrameInfo existingInstance)
        {
            FrameInfo info = new FrameInfo();
            bool hasMesh = input.ReadObject<bool>();
            info.vertexList = null;
            if ( hasMesh) {
                info.vertices = input.ReadObject<dVector3[]>();
                info.meshPartIndexList = input.ReadObject<List<List<int>>>();
                info.meshPartCollisionEnabled = new bool[info.meshPartIndexList.Count];
                for (int i = 0; i < info.meshPartIndexList.Count; i++)
                {
                    info.meshPartCollisionEnabled[i] = true;
                }
            }
            else
            {
                info.vertices = null;
                info.meshPartIndexList = null;
                info.meshPartCollisionEnabled = null;
            }
            // MinMaxGeometryOnly is 3, so this loop runs four times, once for each centerLength
            // slot, in enum order.
            for (int i = 0; i < (int)(CenterLengthType.MinMaxGeometryOnly + 1); i++)
            {
                info.centerLength[i].center = input.ReadObject<Vector3>();
                info.centerLength[i].lengths = input.ReadObject<Vector3>();
            }

            info.name = input.ReadObject<string>();
            info.frameIndex = input.ReadObject<int>();
            info.frameHadVertices = input.ReadObject<bool>();
            // Frames with vertices become trimesh shapes (1); all others get no shape (0).
            info.shapeType = info.frameHadVertices == true ? 1 : 0;
            info.parentInfo = null;
            return info;
        }
    }
}
