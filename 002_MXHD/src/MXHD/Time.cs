using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace GalteZo {
    struct TrackRecord {
        internal StringBuilder name;
        internal float time;
        internal StringBuilder Name { set { name.Clear(); name.Append(value); } }
    }
}
