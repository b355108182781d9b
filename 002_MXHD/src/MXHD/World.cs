using Microsoft.Xna.Framework;
using MDE;
using GalteZo.SkinnedModel;

namespace GalteZo {
    enum AIType {
        Exploiter,
        Explorer,
        Evaluator,
        None
    }
}
