/*
 * Holds one recorded snapshot of a body's motion plus control values, and moves it to and from a
 * binary stream. Update copies position, two orientation columns and velocities from an Ode.Body.
 * Write and Read handle the same fields in the same fixed order, so one record written by Write is
 * read back by Read.
 */
using System.IO;
using Microsoft.Xna.Framework;

namespace GalteZo
{
	internal struct Sample
	{
		internal void Update(Ode.Body mainFrame)
		{
			this.pos = (Vector3)mainFrame.Position;
			// right and front come from the first two columns of the body's transform.
			this.right = (Vector3)mainFrame.Transform.col0;
			this.front = (Vector3)mainFrame.Transform.col1;
			this.vel = (Vector3)mainFrame.LinearVel;
			this.aVel = (Vector3)mainFrame.AngularVel;
		}

		internal void Check(Ode.Body mainFrame)
		{
		}

		/// <summary>
		/// The field order here must match Read exactly, and SizeInFile too.
		/// </summary>
		internal void Write(BinaryWriter bw)
		{
			bw.Write(this.wayPointId);
			TF.WriteVector3(bw, this.pos);
			TF.WriteVector3(bw, this.right);
			TF.WriteVector3(bw, this.front);
			TF.WriteVector3(bw, this.vel);
			TF.WriteVector3(bw, this.aVel);
			bw.Write(this.turn);
			bw.Write(this.balance);
			bw.Write(this.accelerate);
			bw.Write(this.doTrick);
			// The animation enum is stored as its int value.
			bw.Write((int)this.animationId);
		}

		internal void Read(BinaryReader br)
		{
			this.wayPointId = br.ReadInt32();
			this.pos = TF.ReadVector3(br);
			this.right = TF.ReadVector3(br);
			this.front = TF.ReadVector3(br);
			this.vel = TF.ReadVector3(br);
			this.aVel = TF.ReadVector3(br);
			this.turn = br.ReadSingle();
			this.balance = br.ReadSingle();
			this.accelerate = br.ReadSingle();
			this.doTrick = br.ReadBoolean();
			this.animationId = (BikeAnimation)br.ReadInt32();
		}

		internal static int SizeInFile
		{
			get
			{
				// 81 equals 4 + 12 + 1 + 4 for the id, three floats, the bool and the animation
				// int, leaving 60 for the five vectors.
				return 81;
			}
		}

		internal int wayPointId;

		internal Vector3 pos;

		internal Vector3 right;

		internal Vector3 front;

		internal Vector3 vel;

		internal Vector3 aVel;

		internal float turn;

		internal float balance;

		internal float accelerate;

		internal bool doTrick;

		internal BikeAnimation animationId;

		/// <summary>
		/// Write and Read do not cover dirtBike or inputs, so Read leaves them as they were.
		/// </summary>
		internal DirtBike dirtBike;

		internal float[] inputs;
	}
}
