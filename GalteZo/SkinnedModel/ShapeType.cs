/*
 * Collision shapes a skinned-model part can carry, with numeric values fixed explicitly.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace GalteZo.SkinnedModel {
    public enum ShapeType {
        None = 0,
        Box = 1,
        Sphere = 2,
        ConeX = 3,
        ConeY = 4,
        ConeZ = 5,
        TriMesh = 6
    }
}
