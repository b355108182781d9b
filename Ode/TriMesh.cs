using MathHelper = Microsoft.Xna.Framework.MathHelper;
using System;
using Vector3 = Microsoft.Xna.Framework.Vector3;
using BoundingBox = Microsoft.Xna.Framework.BoundingBox;
namespace Ode
{
    // This is then an implementation OPCODE stuff that is wrapped around a dTriMesh object. 
    // The interface is therefore pretty much the same as seen from the user standpoint (or should be!).

    #region Trimesh dCollider wrapper

    public class TriMesh : Geom
    {
private TriMeshData triMeshData;

/// <summary>
/// Taken from the ThreadVariables when one is given, otherwise private to this geom.
/// </summary>
TriMeshVariables triMeshVariables;

public TriMesh(Space space, TriMeshData triMeshData, ThreadVariables threadVariables)
            :
            base (space, true)
        {
            type = Class.TriMesh;
            this.triMeshData = triMeshData;
            triMeshVariables = threadVariables != null
                ? threadVariables.triMeshVariables
                : new TriMeshVariables();
        }

        /// <summary>
        /// World box over all vertices, each rotated by posr and offset by its position; with no
        /// vertices the box stays inverted.
        /// </summary>
        internal override void computeAABB()
        {
            aabb.Min.X = dInfinity; aabb.Max.X = float.MinValue;
            aabb.Min.Y = dInfinity; aabb.Max.Y = float.MinValue;
            aabb.Min.Z = dInfinity; aabb.Max.Z = float.MinValue;

            for (int i = 0, iend = triMeshData.v.Length; i < iend; i++)
            {
                dVector3 v = triMeshData.v[i];
                dVector3 v2;
                dMULTIPLY0_331(out v2, ref final.posr, ref v);    // rotate point to world coordinates
                v2 += final.posr.pos;                            // translate point to world coordinates

                aabb.Min = (dVector3)Vector3.Min((Vector3)v2, (Vector3)aabb.Min);
                aabb.Max = (dVector3)Vector3.Max((Vector3)v2, (Vector3)aabb.Max);
            }
        }

        public override float PointDepth(ref dVector3 q1)
        {
            return 0;
        }

        // *************************************************************************
        // The main matter : collision querying
        // *************************************************************************

        #region collision callbacks
        
/*
 * Collide a trimesh and an object.
 *
 * o1 is a trimesh, o2 is the other object.
 * the result is similar to the contact result from dCollide(), except that
 * because o1 is a trimesh the geom1 field will be set to the trimesh.
 */

        internal static int CollideTriMeshN(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur)
        {
            // o2 is moved into the trimesh's local frame so the mesh data, kept in local
            // coordinates, is tested untransformed. Its pose, box and flags are put back before
            // returning, so any path that leaves early must restore them too.
            int numContacts = 0;

            TriMesh triMesh = (TriMesh)o1;
            // Here we store o2 temporarilly, so that we could collide TCs' inverse if needed.
            dMatrix posrtemp = o2.final.posr;

            // We also store AABBs' state
            Geom.SFAABB tempAABB = o2.aabb;
            o2.aabb = triMesh.triMeshVariables.aabbNew;

            // Same thing goes for geom flags
            Geom.Flags tempFlags = o2.flags;
            
            // Transform space to trimesh's.

            // Rotation in, translation is not allowed. d^TPosTR(mP - mC).
            dVector3 tempV3 = o2.final.posr.pos - triMesh.final.posr.pos;
            // Local pose is R^T(pos_o2 − pos_mesh) and R^T·R_o2. Example: mesh at (1,0,0) with
            // identity rotation and o2 at (3,0,0) gives local position (2,0,0).
            dMatrix tempdMatrix = new dMatrix();
            dMULTIPLY1_331(out tempdMatrix.pos, ref triMesh.final.posr, ref tempV3);
            
            // d^TRot * cR.
            dMULTIPLY1_333(ref tempdMatrix, ref triMesh.final.posr, ref o2.final.posr);
            // Set before computeAABB so o2's box is rebuilt in mesh space, matching the local box
            // that TriMeshData.Collide compares it against.
            o2.final.posr = tempdMatrix;      //on niestety nie przez referencje...
            o2.computeAABB();  // Fix global bounding box
            
            // Perform collision queri(es)
            numContacts = triMesh.triMeshData.Collide(o2, flags, contacts, cur, triMesh.triMeshVariables);
            
            // Translate collisions
            for (int iC = 0; iC < numContacts; iC++)
            {
                // Get contact
                ContactGeom pcontact = contacts[cur + iC];

                // Non rotated position
                // R * pos
                dMULTIPLY0_331(out tempV3, ref triMesh.final.posr, ref pcontact.pos);
                // R * pos + T
                pcontact.pos = tempV3 + triMesh.final.posr.pos;

                // Non rotated normal
                // Normal
                dMULTIPLY0_331(out tempV3, ref triMesh.final.posr, ref pcontact.normal);

                // Rotated back to world space and renormalized against rounding.
                tempV3.Normalize();
                pcontact.normal = tempV3;

                // Contacts always report the trimesh as g1.
                pcontact.g1 = o1;
                pcontact.g2 = o2;
            }

            // Restore state
            o2.final.posr = posrtemp;
            o2.aabb = tempAABB;
            o2.flags = tempFlags;

            return numContacts;
        }
#endregion callbacks
    }
#endregion dCollider wrapper
}
