/*
 * Geom is the abstract base of every collision shape. It holds a world pose in `final`, an
 * optional pose relative to a body in `offset`, a cached world AABB, dirty flags and membership in
 * a parent space. Pose, body and space changes go through Moved(), which flags the geom and its
 * ancestor spaces. recomputePosr and recomputeAABB then rebuild the pose and the box lazily when
 * they are read. Pair tests go through the static Collide, which looks up a function in a
 * class-by-class table filled once on first construction. Update double-buffers the transform so
 * that another thread can read DrawTransform.
 */
namespace Ode
{
  using System.Collections.Generic;
  using MathHelper=Microsoft.Xna.Framework.MathHelper;
  using Vector3 = Microsoft.Xna.Framework.Vector3;
  using BoundingBox = Microsoft.Xna.Framework.BoundingBox;

public abstract class Geom : OdeMath
{
    /// <summary>
    /// World-space box filled by the subclass's computeAABB. Read it through the AABB property so
    /// that it is rebuilt first when stale.
    /// </summary>
    public class SFAABB
    {
        public dVector3 Min;
        public dVector3 Max;

        internal void SetZero()
        {
            Min = dVector3.Zero;
            Max = dVector3.Zero;
        }
    }
    internal SFAABB aabb = new SFAABB();

    internal Class type;
    internal Flags flags;
    protected object data;
    internal Body body;
    /// <summary>
    /// World pose. With a body and no offset this is the same PosR object as body.p, so body motion
    /// shows here without copying. With an offset it is a separate PosR rebuilt by computePosr. It
    /// is null for non-placeable geoms.
    /// </summary>
    internal PosR final;
    /// <summary>
    /// Pose relative to the body. Null means the geom sits exactly at the body's pose.
    /// </summary>
    protected PosR offset;
    internal Space parent_space;

    public Space Space
    {
        get { return parent_space; }
        // The geom leaves the old space before joining the new one. GEOM_DIRTY is set before
        // Moved(), so Moved's first loop stops at once and only its flag-marking loop runs up the
        // ancestors.
        set
        {
            // remove from old space, if any
            if (parent_space != null)
                parent_space.Remove(this);

            // set new space
            parent_space = value;
            if (parent_space != null)
                parent_space.Add(this);

            // Geom is dirty.
            flags |= Flags.GEOM_DIRTY | Flags.GEOM_AABB_BAD;
            Moved();
        }
    }

    /// <summary>
    /// Bit flags combined into `flags`. Plain geom bits use the low 16 bits and ray bits the upper
    /// 16, so both kinds can share one field.
    /// </summary>
    internal enum Flags
    {
        GEOM_DIRTY = 0x00000001,
        GEOM_POSR_BAD = 0x00000002,
        GEOM_AABB_BAD = 0x00000004,
        GEOM_PLACEABLE = 0x00000008,
        GEOM_DIRTY_ADDED = 0x00000010,

        // Ray-specific flags, these must not overlap with plain geom flags.
        RAY_FIRSTCONTACT = 0x00010000, 
        RAY_BACKFACECULL = 0x00020000,
        RAY_CLOSEST_HIT = 0x00040000,
    }

    public enum CollisionFlags
    {
        None = 0,
        IgnoreMaxPenetration = 1,
        All = IgnoreMaxPenetration
    }

    internal int next = -1; // geom's next in the category
    internal int tome = -1; // geom's previous 'next' pointer in the category
    internal int This = -1; // geom's index in the space

    internal bool isEnabled = true;
    internal bool isCollisionWithStaticEnvironmentEnabled = true;

	internal bool wasStatic = true;

    internal struct State
    {
        internal dMatrix objTransform;	// Object transformation matrix.
    }
    /// <summary>
    /// Double buffer. Update writes into the slot currentState does not point at, then flips the
    /// index. DrawTransform therefore reads the last fully written slot.
    /// </summary>
    internal State[] states = new State[2];
    internal volatile int currentState;
  
  /// <summary>
  /// GEOM_POSR_BAD is only set while an offset exists (Moved, CreateOffset). Without an offset
  /// `final` is either shared with the body or set directly, so there is nothing to compute.
  /// </summary>
  internal void recomputePosr()
  {
    if ((flags & Flags.GEOM_POSR_BAD) != 0)
    {
      // must recompute final posr
      computePosr();
      flags &= ~Flags.GEOM_POSR_BAD;
    }
  }

    internal void recomputeAABB()
    {
        // The pose is refreshed before computeAABB because subclasses build the box from `final`.
        if ((flags & Flags.GEOM_AABB_BAD) != 0)
        {
            recomputePosr();
            computeAABB();
            flags &= ~Flags.GEOM_AABB_BAD;
        }
    }

    internal abstract void computeAABB();

    public abstract float PointDepth(ref dVector3 q);

    /// <summary>
    /// The first loop climbs while the current node is not yet dirty. It marks the node and reports
    /// it to its space via dirty(), and it stops at the first dirty node because that node's
    /// ancestors were already told. The second loop only sets flags from there to the root.
    /// Example: a clean geom in dirty space S1 inside S2 is marked and reported to S1. The climb
    /// then stops at S1, and S1 and S2 get flags only.
    /// </summary>
    internal void Moved()
    {
        if (offset != null)
        {
            // This geom is attached to a body with an offset, which makes it "dirty"
            flags |= Flags.GEOM_POSR_BAD;
        }

        // Mark all parent spaces dirty.
        Geom geom = this;
        var space = geom.parent_space;
        while (space != null && (geom.flags & Flags.GEOM_DIRTY) == 0)
        {
            space.CheckNotLocked();
            geom.flags |= (Flags.GEOM_DIRTY | Flags.GEOM_AABB_BAD);
            space.dirty(geom);

            // Find parent space.
            geom = space;
            space = space.parent_space;
        }

        while (geom != null)
        {
            geom.flags |= Flags.GEOM_DIRTY | Flags.GEOM_AABB_BAD;
            geom = geom.parent_space;
        }
    }

    // public API

    public bool IsSpace { get { return type >= Class.FirstSpace && type <= Class.LastSpace; } }
    /// <summary>
    /// Rays are never static. Any other geom counts as static when it has no body or its body is
    /// disabled.
    /// </summary>
    public bool IsStatic { get { return type != Class.Ray && (body == null || !body.IsEnabled); } }

    public Body Body
    {
        get { return body; }
        // Attaching drops the geom from the old body's list and discards any offset. It then
        // shares the new body's PosR as `final`. Moved() runs even when the body is unchanged.
        // Detaching keeps the last world pose. With an offset, the computed `final` is already
        // separate. Without one, `final` is shared with the body, so its posr is copied into a
        // fresh PosR. Setting null with no body does nothing.
        set
        {
            if (value != null)
            {
                if (body != value)
                {
                    if (body != null)
                        body.geoms.Remove(this);
                    body = value;
                    ClearOffset();
                    final = body.p;
                    body.geoms.Add(this);
                }
                Moved();
            }
            else if (body != null)
            {
                // calculate offset for final posr
                if (offset != null)
                {
                    recomputePosr();
                    offset = null;
                }
                else
                {
                    // Geom disabled, just copy data.
                    final = new PosR();
                    final.posr = body.p.posr;
                }

                body.geoms.Remove(this);
                body = null;
            }
        }
    }

    /// <summary>
    /// The user settable data pointer
    /// </summary>
    public object Data
    {
        get
        {
            return data;
        }
        set { data = value; }
    }
    
    public SFAABB AABB
    {
      get 
      {
        recomputeAABB();
        return aabb;
      }
    }

	/// <summary>
    /// Controls if collisions with the static environment will be performed for this geom.
    /// </summary>
    public bool IsCollisionWithStaticEnvironmentEnabled
	{
		get { return isCollisionWithStaticEnvironmentEnabled; }
        set { isCollisionWithStaticEnvironmentEnabled = value; }
	}

	/// <summary>
    /// Controls if collisions will be performed for this geom,
    /// if this is disabled no collisions will be performed,
    /// this is only for optimization and will not stop other pairs of geoms from
    /// conflicting with each other.
    /// </summary>
    /// <remarks>	
	/// Changing the value marks the geom dirty in its parent space.
    ///</remarks>
    public bool IsEnabled
	{
		get { return isEnabled; }
        set
        {
            // Nothing happens unless the value actually changes. The space is checked with
            // CheckNotLocked before it is told that this geom is dirty.
            if (isEnabled != value)
            {
                isEnabled = value;
                if (parent_space != null)
                {
                    parent_space.CheckNotLocked();
                    parent_space.dirty(this);
                }
            }
        }
	}

    /// <summary>
    /// Return the position of the center of the geom's bounding sphere.
    /// </summary>
    public virtual dVector3 BSCenter
    {
        // The center is the pose origin, not the AABB center.
        get { recomputePosr(); return final.posr.pos; }
    }

    /// <summary>
    /// Return the radius of the geom's bounding sphere.
    /// </summary>
    /// <remarks>
    /// The radius is half the diagonal of the geom's AABB, so the
    /// AABB will be enclosed by this bounding sphere.
    /// </remarks>
    public virtual float BSRadius
    {
        get
        {
            recomputeAABB();
            // Example: a box spanning 2×2×1 gives lengths (2,2,1) with length 3, so the radius is
            // 1.5.
            dVector3 lengths = new dVector3(
                aabb.Max.X - aabb.Min.X,
                aabb.Max.Y - aabb.Min.Y,
                aabb.Max.Z - aabb.Min.Z);
            return lengths.Length() / 2;
        }
    }

    
    public virtual int CollideRayThis(Ray ray, CollisionFlags flags, ContactGeomList contacts, int cur)
    {
        // Default for shapes without a ray test: no contacts are written.
        return 0;
    }

    public virtual int CollideThisPlane(Plane plane, CollisionFlags flags, ContactGeomList contacts, int cur)
    {
        return 0;
    }

    /// <summary>
    /// Fills at most one contact at index `cur` and returns how many it wrote. The normal points
    /// from p2 toward p1. Example: p1=(0,0,0), r1=1, p2=(1.5,0,0), r2=1 gives distance 1.5 and
    /// normal (-1,0,0). Then k=0.5*(1-1-1.5)=-0.75, so pos=(0.75,0,0), the middle of the overlap
    /// [0.5,1], and depth=0.5.
    /// </summary>
    internal static int CollideSpheres(dVector3 p1, float r1, dVector3 p2, float r2, ContactGeomList contacts, int cur)
    {
        float distance = (p2 - p1).Length();
        if (distance > r1 + r2)
            return 0;

        ContactGeom contact = contacts[cur];
        if (distance <= 0)
        {
            // Coincident centers have no direction, so the code uses UnitZ and the full radius sum
            // as depth.
            contact.pos = p1;
            contact.normal = dVector3.UnitZ;
            contact.depth = r1 + r2;
        }
        else
        {
            contact.normal = (p1 - p2) / distance;
            float k = 0.5f * (r2 - r1 - distance);
            contact.pos = p1 + contact.normal * k;
            contact.depth = r1 + r2 - distance;
        }
        return 1;
    }

    /// <summary>
    /// Finds alpha and beta so that pa+alpha*ua and pb+beta*ub are the closest points on two lines.
    /// ua and ub are taken as unit vectors, making d the squared sine of the angle between them.
    /// Example: pa=0, ua=x, pb=(2,0,1), ub=y gives uaub=0, q1=2, q2=0 and d=1. The result is
    /// alpha=2, beta=0, with closest points (2,0,0) and (2,0,1).
    /// </summary>
    internal static void dLineClosestApproach(ref dVector3 pa, ref dVector3 ua, ref dVector3 pb, ref dVector3 ub, out float alpha, out float beta)
    {
        dVector3 p = pb - pa;
        float uaub = dDOT(ref ua, ref ub);
        float q1 = dDOT(ref ua, ref p);
        float q2 = -dDOT(ref ub, ref p);
        float d = 1 - uaub * uaub;
        // For near-parallel lines the system is singular, so both parameters fall back to 0.
        if (d <= 0.0001f)
        {
            // lines are (almost) parallel
            alpha = 0;
            beta = 0;
            return;
        }
        d = dRecip(d);
        alpha = (q1 + uaub * q2) * d;
        beta = (uaub * q1 + q2) * d;
    }

  protected delegate int dColliderFn(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur);

  private struct dColliderEntry
  {
    internal dColliderFn fn;
    internal bool reverse;
  }

  /// <summary>
  /// Indexed by the two geoms' Class values, up to LastSpace. An entry with `reverse` holds a
  /// function written for the opposite argument order.
  /// </summary>
  private static dColliderEntry[,] colliders = new dColliderEntry[(int)Class.LastSpace + 1, (int)Class.LastSpace + 1];

  private static bool colliders_initialized = false;

  internal Geom(Space space, bool is_placeable)
  {
      // The collider table is filled before the first geom can call Collide.
      initColliders();

      this.type = Class.Invalid;
      this.flags = Flags.GEOM_DIRTY | Flags.GEOM_AABB_BAD;
      if (is_placeable)
          this.flags |= Flags.GEOM_PLACEABLE;
      this.data = null;
      this.body = null;
      if (is_placeable)
      {
          final = new PosR();
          final.posr.SetIdentity();
      }
      else
          final = null;
      this.offset = null;
      this.parent_space = null;
      // Assigning through the property adds the geom to `space` and marks it dirty.
      this.Space = space;
  }
    
    ~Geom()
    {
        Destroy();
    }

    /// <summary>
    /// `offset` is nulled before Body=null, so detaching takes the copy branch. Leaving the space
    /// last runs Moved on the old parents.
    /// </summary>
    public void Destroy()
    {
        final = null;
        offset = null;
        Body = null;
        Space = null;
    }

  public virtual bool AABBTest(Geom o, SFAABB aabb)
  {
    return true;
  }

  /// <summary>
  /// The first registration for each cell wins. The mirrored cell [j,i] gets the same function with
  /// reverse=true. When i==j, the second check sees the cell already filled, so reverse stays
  /// false.
  /// </summary>
  protected static void setCollider(int i, int j, dColliderFn fn)
  {
    if (colliders[i, j].fn == null)
    {
      colliders[i, j].fn = fn;
      colliders[i, j].reverse = false;
    }
    if (colliders[j, i].fn == null)
    {
      colliders[j, i].fn = fn;
      colliders[j, i].reverse = true;
    }
  }

  protected static void setAllColliders(int i, dColliderFn fn)
  {
    // Registers fn against every class, including the spaces.
    for (int j = 0; j <= (int)Class.LastSpace; ++j) setCollider(i, j, fn);
  }
  


  protected static void initColliders()
  {
    // The static flag makes later constructions skip the fill.
    if (colliders_initialized)
      return;
    colliders_initialized = true;

    // Space rows are registered first. Since the first registration wins, every pair involving a
    // space goes through CollideSpaceGeom, both forward and mirrored.
    for (int i = (int)Class.FirstSpace; i <= (int)Class.LastSpace; i++)
      for (int j = 0; j <= (int)Class.LastSpace; j++)
        setCollider(i, j, CollideSpaceGeom);

#region Colliders

    setCollider((int)Class.Sphere, (int)Class.Sphere, Sphere.CollideSphereSphere);
    setCollider((int)Class.Sphere, (int)Class.Plane, Sphere.CollideSpherePlane);
    setCollider((int)Class.Box, (int)Class.Box, Box.CollideBoxBox);
    setCollider((int)Class.Box, (int)Class.Plane, Box.CollideBoxPlane);
    setCollider((int)Class.Sphere, (int)Class.Box, Sphere.CollideSphereBox);
    setCollider((int)Class.Ray, (int)Class.Box, Ray.CollideRayBox);
    setCollider((int)Class.Ray, (int)Class.Sphere, Ray.CollideRaySphere);
    setCollider((int)Class.Ray, (int)Class.Plane, Ray.CollideRayPlane);

    setCollider((int)Class.Cone, (int)Class.Plane, Cone.CollideConePlane);
    setCollider((int)Class.Ray, (int)Class.Cone, Cone.CollideRayCone);


    setCollider((int)Class.Heightfield, (int)Class.Sphere, TerrainZ.CollideTerrainN);
    setCollider((int)Class.Heightfield, (int)Class.Box, TerrainZ.CollideTerrainN);
    setCollider((int)Class.Heightfield, (int)Class.Cone, TerrainZ.CollideTerrainN);
    setCollider((int)Class.Heightfield, (int)Class.Ray, TerrainZ.FastCollideTerrainRay);


    setCollider((int)Class.TrackTerrainAndPerimeter, (int)Class.Sphere, TerrainTrackAndPerimeterZ.CollideTerrainN);
    setCollider((int)Class.TrackTerrainAndPerimeter, (int)Class.Box, TerrainTrackAndPerimeterZ.CollideTerrainN);
    setCollider((int)Class.TrackTerrainAndPerimeter, (int)Class.Cone, TerrainTrackAndPerimeterZ.CollideTerrainN);
    setCollider((int)Class.TrackTerrainAndPerimeter, (int)Class.Ray, TerrainTrackAndPerimeterZ.FastCollideTerrainRay);

    setCollider((int)Class.HeightfieldY, (int)Class.Sphere, TerrainY.CollideTerrainN);
    setCollider((int)Class.HeightfieldY, (int)Class.Box, TerrainY.CollideTerrainN);
    setCollider((int)Class.HeightfieldY, (int)Class.Cone, TerrainY.CollideTerrainN);
    setCollider((int)Class.HeightfieldY, (int)Class.Ray, TerrainY.FastCollideTerrainRay);


    setCollider((int)Class.TrackTerrainAndPerimeterY, (int)Class.Sphere, TerrainTrackAndPerimeterY.CollideTerrainN);
    setCollider((int)Class.TrackTerrainAndPerimeterY, (int)Class.Box, TerrainTrackAndPerimeterY.CollideTerrainN);
    setCollider((int)Class.TrackTerrainAndPerimeterY, (int)Class.Cone, TerrainTrackAndPerimeterY.CollideTerrainN);
    setCollider((int)Class.TrackTerrainAndPerimeterY, (int)Class.Ray, TerrainTrackAndPerimeterY.FastCollideTerrainRay);


    setCollider((int)Class.TriMesh, (int)Class.Sphere, TriMesh.CollideTriMeshN);
    setCollider((int)Class.TriMesh, (int)Class.Box, TriMesh.CollideTriMeshN);
    setCollider((int)Class.TriMesh, (int)Class.Cone, TriMesh.CollideTriMeshN);
    setCollider((int)Class.TriMesh, (int)Class.Ray, TriMesh.CollideTriMeshN);


    setCollider((int)Class.Cone, (int)Class.Cone, Cone.CollideConeN);
    setCollider((int)Class.Cone, (int)Class.Sphere, Cone.CollideConeN);
    setCollider((int)Class.Cone, (int)Class.Box, Cone.CollideConeN);

#endregion Colliders
  }

  /// <summary>
  /// Returns the number of contacts written from index `cur`. A pair with no registered function
  /// returns 0.
  /// </summary>
  public static int Collide(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur)
  {
    // no contacts if both geoms are the same
    if (o1 == o2)
      return 0;

    // no contacts if both geoms on the same body, and the body is not null
    if (o1.body == o2.body && o1.body != null)
      return 0;

    o1.recomputePosr();
    o2.recomputePosr();

    // Example: a (Plane, Sphere) pair finds the mirrored entry of Sphere.CollideSpherePlane with
    // reverse=true.
    dColliderEntry ce = colliders[(int)o1.type, (int)o2.type];
    int count = 0;
    if (ce.fn != null)
    {
      if (ce.reverse)
      {
        // The function is called in its own argument order. Each written contact then gets its
        // normal negated and g1/g2 swapped so it reads as o1 against o2.
        count = ce.fn(o2, o1, flags, contacts, cur);
        for (int i = cur; i < cur + count; i++)
        {
          ContactGeom c = contacts[i];
          c.normal.Negate();
          Geom tmp = c.g1;
          c.g1 = c.g2;
          c.g2 = tmp;
        }
      }
      else
      {
        count = ce.fn(o1, o2, flags, contacts, cur);
      }
    }
    return count;
  }

  /// <summary>
  /// Shared accumulator for Space.Collide2 callbacks. cur+numContacts is always the next free slot
  /// in `contacts`.
  /// </summary>
  internal class SpaceGeomColliderData
  {
      internal int numContacts;
      internal int cur;
      internal ContactGeomList contacts;
      internal CollisionFlags flags;
  }
  /*
   * collide two spaces. this includes everything in the space, plus any sub-spaces.
   * in fact, o1 and o2 could be single geoms as well.
   */
  private static void space_geom_collider(object data, Geom o1, Geom o2)
  {
      SpaceGeomColliderData d = (SpaceGeomColliderData)data;
      d.numContacts += Collide(o1, o2, d.flags, d.contacts, d.cur + d.numContacts);
  }

    /// <summary>
    /// Records only the overlapping pair, with no narrow-phase test. Each pair takes one slot.
    /// </summary>
    private static void space_geom_AABBcollider(object data, Geom o1, Geom o2)
    {
        SpaceGeomColliderData d = (SpaceGeomColliderData) data;
        ContactGeom con = d.contacts[d.cur + d.numContacts];
        con.g1 = o1;
        con.g2 = o2;
        d.numContacts++;
    }


    /// <summary>
    /// Reuses the thread's preallocated data object instead of allocating. The overload without
    /// ThreadVariables matches dColliderFn and is the one placed in the table.
    /// </summary>
    public static int CollideSpaceGeom(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur, ThreadVariables threadVariables)
    {
        SpaceGeomColliderData scgData = threadVariables.spaceGeomColliderData;
        scgData.numContacts = 0;
        scgData.cur = cur;
        scgData.contacts = contacts;
        scgData.flags = flags;
        Space.Collide2(o1, o2, scgData, space_geom_collider);
        return scgData.numContacts;
    }

    public static int CollideSpaceGeom(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur)
    {
        var scgData = new SpaceGeomColliderData
        {
            numContacts = 0,
            cur = cur,
            contacts = contacts,
            flags = flags
        };
        Space.Collide2(o1, o2, scgData, space_geom_collider);
        return scgData.numContacts;
    }
    
    public static int CollideSpaceGeomAABB(Geom o1, Geom o2, CollisionFlags flags, ContactGeomList contacts, int cur)
    {
        var scgData = new SpaceGeomColliderData
        {
            numContacts = 0,
            cur = cur,
            contacts = contacts,
            flags = flags
        };
        Space.Collide2(o1, o2, scgData, space_geom_AABBcollider);
        return scgData.numContacts;
    }

    /// <summary>
    /// Uses the transpose as the inverse, which holds only for orthonormal rotations. Callers
    /// handle the translation themselves.
    /// </summary>
    static void matrixInvert(ref dMatrix inMat, out dMatrix outMat)
    {
      outMat = new dMatrix();
      dMatrix.TransposeR(ref inMat, ref outMat);
    }

    /// <summary>
    /// Solves final = body·offset for the body: R_b = R_f·R_oᵀ and p_b = p_f − R_b·p_o.
    /// </summary>
    protected void getBodyPosr(ref dMatrix offset_posr, ref dMatrix final_posr, out dMatrix body_posr)
    {
      dMatrix inv_offset_posr;

      matrixInvert(ref offset_posr, out inv_offset_posr);
      body_posr = new dMatrix();
      dMULTIPLY0_333(ref body_posr, ref final_posr, ref inv_offset_posr);

      dVector3 temp;
      dMULTIPLY0_331(out temp, ref body_posr, ref offset_posr.pos);
      body_posr.pos = final_posr.pos - temp;
    }


    /// <summary>
    /// Solves world = body·offset for the offset: R_o = R_bᵀ·R_w and p_o = R_bᵀ·(p_w − p_b).
    /// </summary>
    protected void getWorldOffsetPosr(ref dMatrix body_posr, ref dMatrix world_posr, out dMatrix offset_posr)
    {
      dMatrix inv_body_posr;

      matrixInvert(ref body_posr, out inv_body_posr);
      offset_posr = new dMatrix();
      dMULTIPLY0_333(ref offset_posr, ref inv_body_posr, ref world_posr);

      dVector3 temp = world_posr.pos - body_posr.pos;

      dMULTIPLY0_331(out offset_posr.pos, ref inv_body_posr, ref temp);
    }

    /// <summary>
    /// Composes body and offset: p_f = R_b·p_o + p_b and R_f = R_b·R_o.
    /// </summary>
    protected void computePosr()
    {
      dIASSERT(offset != null);
      dIASSERT(body != null);
      
      dMULTIPLY0_331(out final.posr.pos, ref body.p.posr, ref offset.posr.pos);
      final.posr.pos += body.p.posr.pos;
      dMULTIPLY0_333(ref final.posr, ref body.p.posr, ref offset.posr);
    }
  
  public dVector3 Position
  {
    get
    {
      recomputePosr();
      return final.posr.pos;
    }

    set
    {
      // Keeps the body's rotation and moves the body by value − R_b·p_o, so the offset point lands
      // on `value`.
      if (this.offset != null)
      {
        dVector3 temp;
        dMULTIPLY0_331(out temp, ref this.body.p.posr, ref this.offset.posr.pos);
        this.body.Position = value - temp;
      }
      else if (this.body != null)
      {
        this.body.Position = value;
      }
      else
      {
        this.final.posr.pos = value;
        this.Moved();
      }
    }
  }

  public dMatrix Rotation
  {
    get
    {
      recomputePosr();
      return final.posr.R;
    }
    set
    {
      // Writes the new rotation into `final`, then derives and applies the body pose that would
      // produce it, keeping the offset fixed.
      if (this.offset != null)
      {
        recomputePosr();
        final.posr.R = value;
          dMatrix body_posr;
        
          getBodyPosr(ref this.offset.posr, ref this.final.posr, out body_posr);
        this.body.Transform = body_posr;
      }
      else if (this.body != null)
      {
        this.body.Rotation = value;
      }
      else
      {
        this.final.posr.R = value;
        this.Moved();
      }
    }
  }

  public dMatrix Transform
  {
    set {
        if (this.offset != null) {
            recomputePosr();
            this.final.posr = value;
            dMatrix body_posr;
            getBodyPosr(ref this.offset.posr, ref this.final.posr, out body_posr);
            this.body.Transform = body_posr;
        } else if (this.body != null) {
          this.body.Transform = value;
        } else {
          this.final.posr = value;
          this.Moved();
        }
    }
    get {
        recomputePosr();
        return final.posr;
    }
  }

    public bool IsPlaceable
    {
        get { return !((flags & Flags.GEOM_PLACEABLE) == 0); }
    }

    /// <summary>
    /// Called by engine when the position and orientation are up-to-date on the geom.
    /// </summary>
    public virtual void Update()
    {
        if (IsPlaceable)
            states[currentState ^ 1].objTransform = Transform;
        else
            states[currentState ^ 1].objTransform = dMatrix.Identity;
        currentState ^= 1;
    }

    /// <summary>
    /// Transformation data accessible to the render thread when the engine update is not running.
    /// </summary>
    /// <remarks>
    /// Use to query an object's transformation data from another thread while the simulation step is not running.
    /// </remarks>
    public dMatrix DrawTransform { get { return states[currentState].objTransform; } }
    
    
  /// <summary>
  /// Return the quaternion for rotation representation of the geom's orientation.
  /// </summary>
  public dQuaternion Quaternion
  {
    // Without an offset the body's own quaternion is returned. Otherwise the rotation matrix is
    // converted.
    get
    {
      if (body != null && offset == null) 
      {
        return body.Quaternion;
      } else {
        dQuaternion q;
        recomputePosr();
        dRtoQ(ref final.posr, out q);
        return q;
      }
    }
    set 
    {
      if (offset != null)
      {
        recomputePosr();
        dQtoR(ref value, ref final.posr);
        dMatrix body_posr;
        getBodyPosr(ref offset.posr, ref final.posr, out body_posr);
        body.Transform = body_posr;
      }
      else if (body != null)
      {
        body.Quaternion = value;
      }
      else
      {
        dQtoR(ref value, ref final.posr);
        Moved();
      }
    }
  }

  public Class Class
  {
    get
    {
      return type;
    }
  }

  /// <summary>
  /// A new `final` is needed because it may be shared with body.p, and computePosr must not write
  /// into the body's pose.
  /// </summary>
  private void CreateOffset()
  {
    if (offset != null)
      return;

    final = new PosR();

    offset = new PosR();
    offset.posr.SetIdentity();
    flags |= Flags.GEOM_POSR_BAD;
  }

  public dMatrix OffsetTransform
  {
    get
    {
      if (offset != null)
        return this.offset.posr;

      dMatrix dmatrix = new dMatrix();
      dmatrix.SetIdentity();
      return dmatrix;
    }
    set
    {
      // An identity offset is not stored: it removes the offset so `final` goes back to sharing
      // the body's pose.
      if (value == dMatrix.Identity) {
        ClearOffset();
      } else {
        CreateOffset();
        this.offset.posr = value;
        Moved();
      }
    }
  }
  
  
  /// <summary>
  /// Computes the offset that puts the geom at the given world pose for the body's current pose. It
  /// reads body.p, so a body is needed.
  /// </summary>
  public dMatrix OffsetWorldTransform
  {
    set
    {
      if (offset == null)
        CreateOffset();

      recomputePosr();
      dMatrix world = value;
      
      /* this sets the local position posr (made local relative to body if there
       * is one) to bring this geom to the given world posr.
       */
      getWorldOffsetPosr(ref body.p.posr, ref world, out offset.posr);
      Moved();
    }
  }

  /// <summary>
  /// Sharing body.p again makes the pose current, so GEOM_POSR_BAD can be cleared without a
  /// computation.
  /// </summary>
  public void ClearOffset()
  {      
      if (offset == null)
          return;
      
      offset = null;
      this.final = this.body.p;
      flags &= ~Flags.GEOM_POSR_BAD;
      Moved();
  }

  public bool IsOffset
  {
      get
      {
          if (offset == null)
              return false;

          return true;
      }
  }

  /// <summary>
  /// Brings the box up to date, then clears both dirty bits. A later Moved() is then needed to flag
  /// the geom again.
  /// </summary>
  internal void Clean() {
    recomputeAABB();
    flags &= ~(Flags.GEOM_DIRTY | Flags.GEOM_AABB_BAD);
  }
}

}
