/*
 * Describes one track waypoint: the transform rows hold right, direction and up, with the position
 * as its translation, next to plain shape and marker fields.
 */
using System;
using Microsoft.Xna.Framework;

namespace GalteZo
{
	public struct WayPoint
	{
		internal Matrix transform;
		public float width;
		public float smooth;
		public float banking;
		public float height;
		public float diffuseAlpha;
		public float heightAlpha;
		public bool gate;
		public bool chronoLine;

		internal Vector3 Right
		{
			get
			{
				return transform.Right;
			}
		}

		internal Vector3 Dir
		{
			get
			{
				return transform.Up;
			}
			// Builds right as dir cross Z and up as right cross dir, then normalizes them while
			// keeping Pos; a dir parallel to Z yields a zero right vector.
			set
			{
				Vector3 dir = value;
				Vector3 up = Vector3.UnitZ;
				Vector3 right = Vector3.Cross(dir,up);
				up = Vector3.Cross(right,dir);
				right.Normalize();
				dir.Normalize();
				up.Normalize();
				transform = new Matrix(
					right.X,right.Y,right.Z,0,
					dir.X,dir.Y,dir.Z,0,
					up.X,up.Y,up.Z,0,
					Pos.X,Pos.Y,Pos.Z,1);
			}
		}

		internal Vector3 Pos
		{
			get
			{
				return transform.Translation;
			}
			set
			{
				transform.Translation = value;
			}
		}
	}
}
