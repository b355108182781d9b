/*
 * Runs one ODE simulation that holds a share of the race's bikes, with its own world, collision
 * space and contact joint group. The constructor creates bikes until either this scene's quota or
 * the race-wide total is reached, and registers each one both in the scene's list and in
 * rc.sortedBikes. Update advances the simulation in fixed PhysicsStep increments. In each step the
 * bikes update, the contact group and frame collision flags are cleared, and space.Collide reports
 * nearby geom pairs to NearCallback, which creates contact joints and marks frames; QuickStep then
 * integrates. Only the scene holding the camera's target bike drives the controls and camera.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Ode;
using Ode.Joints;

namespace GalteZo
{
	class PhysicsScene
	{
		internal RaceScene rc;
		Action<object,Geom,Geom> nearCallBackAction;

		List<Bike> bikes;

		float sceneTime;

		internal int physicsSceneId;
		internal int physicsTime;

		internal World world;
		internal Space space;
		internal JointGroup contactGroup;

		internal TerrainTrackAndPerimeterZ terrain;

		internal bool showContacts;

		internal ThreadVariables threadVariables = new ThreadVariables();
		
		internal PhysicsScene(
			RaceScene rc, int physicsSceneId, int numBikesPerPhysicsScene, int numBikesInTotal, Bike.ControlType controlType)
		{
			this.rc = rc;
			this.physicsSceneId = physicsSceneId;

			world = new World(threadVariables);
			world.Gravity = new dVector3(0,0,rc.tf.gravity ? -981 : 0);
			world.ERP = 0.9f;
			world.CFM = 0.000001f;
			world.contactp.max_vel = 1000;
			world.contactp.min_depth = 0;
			world.contactp.erp = 0.1f;
			world.contactp.cfm = 0.00001f;

			// Stored once as a delegate, so every Collide call reuses the same instance instead of
			// converting the method group again on each step.
			nearCallBackAction = NearCallback;

			space = new QuadTreeSpace(null, new Vector2(0,0), new Vector2(100000,100000), 6);
			contactGroup = new JointGroup();

			bikes = new List<Bike>();
			GalteZo tf = rc.tf;
			// The loop ends when this scene has numBikesPerPhysicsScene bikes or tf.bikes.Count
			// reaches numBikesInTotal, whichever comes first.
			for (int i=0; i < numBikesPerPhysicsScene && tf.bikes.Count < numBikesInTotal; i++)
			{
				// Models rotate onward from the user's choice. Example: with selectedBike 2, five
				// model names and three bikes already made, n is (2+3)%5 = 0. Only the first bike
				// overall gets the chosen biker; the others use 4, which leaves riderName empty.
				int n = (tf.userChoice.selectedBike + tf.bikes.Count) % ChooseBike.bikeModelNames.Length;
				int m = tf.bikes.Count == 0 ? tf.userChoice.selectedBiker : 4;
				string modelName = ChooseBike.bikeModelNames[n];
				string riderName = "";
				if (tf.bikes.Count == 0 && m != 4)
					riderName = ChooseBike.bikerTextureNames[m];
				Bike b = new Bike(
					tf, this,
					modelName, riderName,
					"TrainingSets/TrainingSet_"+rc.TrackName+".bin", "AI/AI_"+rc.TrackName+".NN",
					controlType, tf.bikes.Count == 0);
				bikes.Add(b);
				rc.sortedBikes.Add(b);
			}
		}

		internal void CreateGeoms(global::GalteZo.SkinnedModel.Mesh mesh)
		{
			mesh.CreateGeoms(space,threadVariables);
		}

		internal void CreateTerrain(float[][] heights, float length)
		{
			// Any previous terrain is destroyed before its replacement is built from the two
			// height arrays.
			if (terrain != null)
				terrain.Destroy();
			terrain = new TerrainTrackAndPerimeterZ(space, heights[0], heights[1], length);
		}
		
		internal void Update(float deltaTime)
		{
			sceneTime += deltaTime;

			// True when the camera follows a bike in this scene; only that scene advances the
			// shared controls and the camera, so other scenes do not advance them again.
			bool camUpdateAlready = rc.camera.TargetBike.ps == this;
			if (camUpdateAlready)
				rc.tf.UpdateControls(TF.PhysicsStep);
			foreach (Bike b in bikes)
				b.UpdateControls(rc.tf.HasFocus && !TunableManager.Focus && rc.camera.Mode != CameraMode.Manual, deltaTime);

			int numSteps = 0;
			// At most two steps run per call; a leftover of less than one step carries over to the
			// next call.
			while (numSteps < 2 && sceneTime >= TF.PhysicsStep)
			{
				if (camUpdateAlready)
					rc.camera.Update(TF.PhysicsStep);
			
				foreach (Bike b in bikes)
					b.Update(TF.PhysicsStep);
				
				physicsTime++;
				
				// Contacts and collision flags are cleared before Collide, so once the step has
				// run they describe only this step's collisions.
				contactGroup.EmptyContacts();
				foreach (Body body in world.bodies)
					foreach (Geom geom in body.geoms)
						if (geom.Data is global::GalteZo.SkinnedModel.Frame frame)
							frame.JustCollidedWithStaticEnvironment = frame.JustCollidedWithDynamicEnvironment = false;
				Profiler.Start(physicsSceneId, "    Collide");
				space.Collide(this,nearCallBackAction);
				Profiler.Stop(physicsSceneId, "    Collide");
				Profiler.Start(physicsSceneId, "    QuickStep");
				world.QuickStep(TF.PhysicsStep);
				Profiler.Stop(physicsSceneId, "    QuickStep");
				space.Update();
				
				if (camUpdateAlready)
					rc.camera.UpdatePhysics(TF.PhysicsStep);

				sceneTime -= TF.PhysicsStep;
				numSteps++;
			}

			// Discards whole steps that the two-step cap did not run. Example: with 3.5 steps of
			// time accumulated, two steps run and 1.5 remain; this loop drops one more, and 0.5
			// carries over.
			while (sceneTime >= TF.PhysicsStep)
				sceneTime -= TF.PhysicsStep;
		}
		
		internal void Draw()
		{
		}

		const bool tunableManagerEnabled = true;
		Tunable SoftContactCFM = TunableManager.Add("SoftContactCFM", 0.00001f, tunableManagerEnabled);
		Tunable SoftContactERP = TunableManager.Add("SoftContactERP", 0.1f, tunableManagerEnabled);
		Tunable MaxDepth = TunableManager.Add("MaxDepth", 1f, tunableManagerEnabled);

		void NearCallback(object data, Geom o1, Geom o2)
		{
			Body b1 = o1.Body;
			Body b2 = o2.Body;
			// Bodies already linked by a joint other than a contact are not collided with each
			// other.
			if (b1 != null &&  b2 != null && Joint.AreConnectedExcluding(b1, b2, Joint.Type.Contact))
				return;

			// A frame that does not collide with dynamic objects keeps only those pairs whose
			// other geom has no body.
			if (o1.Data is global::GalteZo.SkinnedModel.Frame && !((global::GalteZo.SkinnedModel.Frame)o1.Data).collidesWithDynamicObjects)
				if (b2 != null)
					return;

			if (o2.Data is global::GalteZo.SkinnedModel.Frame && !((global::GalteZo.SkinnedModel.Frame)o2.Data).collidesWithDynamicObjects)
				if (b1 != null)
					return;

			int index = contactGroup.Cur;
			// Writes up to num contact geoms into the group's shared contactGeoms array, starting
			// at slot Cur.
			int num = Geom.Collide(o1,o2, Geom.CollisionFlags.None, contactGroup.contactGeoms, index);

			Cone cone = o1 as Cone;
			if (cone == null)
				cone = o2 as Cone;

			TriMesh terrain = o1 as TriMesh;
			if (terrain == null)
				terrain = o2 as TriMesh;

			global::GalteZo.SkinnedModel.Frame terrainFrame = null;
			if (num > 0)
			{
				// Two frames that both have bodies mark each other as dynamic hits. Otherwise, a
				// frame touching a geom with no body becomes terrainFrame; its position and depth
				// are reset here and then averaged over the contacts below.
				if (o1.Data is global::GalteZo.SkinnedModel.Frame && o1.Body != null &&
				    o2.Data is global::GalteZo.SkinnedModel.Frame && o2.Body != null)
				{
					((global::GalteZo.SkinnedModel.Frame)o1.Data).JustCollidedWithDynamicEnvironment = true;
					((global::GalteZo.SkinnedModel.Frame)o2.Data).JustCollidedWithDynamicEnvironment = true;
				}
				else
				{
					if (o1.Data is global::GalteZo.SkinnedModel.Frame && o2.Body == null)
						terrainFrame = (global::GalteZo.SkinnedModel.Frame)o1.Data;
					if (o2.Data is global::GalteZo.SkinnedModel.Frame && o1.Body == null)
						terrainFrame = (global::GalteZo.SkinnedModel.Frame)o2.Data;
					if (terrainFrame != null)
					{
						terrainFrame.JustCollidedWithStaticEnvironment = true;
						terrainFrame.collisionPosition = Vector3.Zero;
						terrainFrame.collisionDepth = 0;
					}
				}
			}

			// Pairs without a cone keep at most five contacts; pairs with a cone keep all of them.
			if (cone == null && num > 5)
				num = 5;
			for (int i = 0; i < num; i++)
			{
				Contact contact = contactGroup.GetNewContact();
				if (cone != null)
				{
					contact.contactGeom.info.surface.mode =
						SurfaceParameters.Mode.FDir1 |
						SurfaceParameters.Mode.Motion1 |
						SurfaceParameters.Mode.Approx1 |
						SurfaceParameters.Mode.SoftCFM |
						SurfaceParameters.Mode.SoftERP;
					// Friction direction 1 is the cone's third rotation column, flattened onto the
					// XY plane and normalized; mu comes from the cone's frame.
					Vector3 vertical = cone.Rotation.col2;
					vertical.Z = 0;
					vertical.Normalize();
					contact.contactGeom.info.fdir1 = vertical;
					contact.contactGeom.info.surface.motion1 = 0;
					contact.contactGeom.info.surface.mu = ((global::GalteZo.SkinnedModel.Frame)cone.Data).friction;
					contact.contactGeom.info.surface.soft_cfm = SoftContactCFM;
					contact.contactGeom.info.surface.soft_erp = SoftContactERP;
				}
				else
				{
					contact.contactGeom.info.surface.mode =
						SurfaceParameters.Mode.Approx1 |
						SurfaceParameters.Mode.SoftCFM |
						SurfaceParameters.Mode.SoftERP;
					contact.contactGeom.info.surface.mu = 2;
					contact.contactGeom.info.surface.soft_cfm = SoftContactCFM;
					contact.contactGeom.info.surface.soft_erp = SoftContactERP;
				}
				if (terrainFrame != null)
				{
					// Averages over num after the cap, and uses the depth before MaxDepth clamps
					// it. Example: three contacts at depths 0.3, 0.6 and 0.9 add up to a
					// collisionDepth of 0.1+0.2+0.3 = 0.6.
					terrainFrame.collisionPosition += contact.contactGeom.pos / num;
					terrainFrame.collisionDepth += contact.contactGeom.depth / num;
				}
				contact.contactGeom.depth = Math.Min(MaxDepth, contact.contactGeom.depth);
				contact.Attach(b1, b2);
                contact.World = world;
                contact.JointGroup = contactGroup;
			}
		}
	}
}
