/*
 * Names the bots' AI roles, with None meaning no AI role.
 */
using Microsoft.Xna.Framework;
using GalteZo.SkinnedModel;

namespace GalteZo {
    enum AIType {
        Exploiter,
        Explorer,
        Evaluator,
        None
    }
}
