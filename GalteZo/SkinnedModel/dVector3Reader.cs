/*
 * Reads a dVector3 from XNA content as three single-precision floats in X, Y, Z order;
 * existingInstance is ignored and a new vector is returned.
 */
using Microsoft.Xna.Framework.Content;
using Ode;

namespace GalteZo.SkinnedModel
{
    public class dVector3Reader : ContentTypeReader<dVector3>
    {
        protected override dVector3 Read(ContentReader input, dVector3 existingInstance)
        {
            float x = input.ReadSingle();
            float y = input.ReadSingle();
            float z = input.ReadSingle();
            return new dVector3(x, y, z);
        }
    }
}
