/*
 * Holds a track record name and time, starting at float.MaxValue.
 */
using System.Text;

namespace GalteZo
{
	class TrackRecord
	{
		internal StringBuilder name;
		internal float time;

		internal TrackRecord()
		{
			name = new StringBuilder("");
			time = float.MaxValue;
		}
	}
}
