/*
 * Models one rectangular opening in a wall using parametric coordinates: startDist and endDist run
 * along the wall (along the arc on curved walls), and bottom and top are heights. AttachOpening
 * binds the scene object (EmptyOpening, Door or Window), which decides the architrave type and
 * whether the per-side sill and apron Skirting entries exist. GetEndPoints turns the parameters
 * into wall-local points, which feed positioning, bounds, snapping, border trimming and the
 * dimension-line displays. Interactive edits run between StartChanging and EndChanging, and the
 * Set* methods ask neighbouring rooms to rebuild when a floor-level footprint changes. Read must
 * consume fields in the order Write emits them, subject to version gates, and the static
 * UpdateOpeningDisplay shows or hides every door and window by its apparent screen size.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using System;

	/// <summary>
	/// Sorted by startDist through IComparable. GetBorderTrimDist treats lower indices in
	/// wall.openings as openings lying before this one and higher indices as openings lying after
	/// it.
	/// </summary>
	[Serializable]
	public class Opening : IComparable<Opening>
	{
		/// <summary>
		/// Slots of materialRefs. Count sizes the array in the constructor, and Default (-1) tells
		/// CopyMaterialFrom to use the same slot as the target.
		/// </summary>
		public enum MaterialIndex
		{
			Panel,
			Architrave,
			Sill,
			Apron,
			WallRim,
			/// <summary>
			/// Must stay after the real slots so that its value equals their number.
			/// </summary>
			Count,

			Default = -1
		}

		public enum SIDES
		{
			TOP,
			BOTTOM,
			START,
			END
		}

		// the side of the wall an architrave is on: the index into arch[], archObj[]
		public enum Architrave
		{
			Left,
			Right
		}

	    /// <summary>
	    /// This opening's own edge lines. The snap methods compare the passed line by reference
	    /// against its bottom, top, start and end members.
	    /// </summary>
	    public OpeningSnapLineGroup snapLines { get; private set; }
	    
		/// <summary>
		/// UpdateOpeningDisplay hides a wall's openings when the smaller accessibleDepth of its two
		/// apparent rooms is greater than this value, but only while any accessible rooms exist.
		/// </summary>
		public const int maxAccessibleDepthForOpenings = 2;
		public const float minWidth = 0.1f;
		public const float minHeight = 0.1f;
		/// <summary>
		/// Both counters are reset to zero on each UpdateOpeningDisplay pass. The total counts
		/// every non-empty opening visited, and numDisplayed counts only those left active.
		/// </summary>
		public static int totalNumOpenings;
		public static int numDisplayed;

        /// <summary>
        /// Tolerance for every near-equality and near-floor test in this class. For example, a
        /// bottom of 0.0005 counts as being on the floor.
        /// </summary>
        private const float eps = 0.001f;

		public Wall wall;
		/// <summary>
		/// Parametric rectangle of the opening. IsValid requires endDist &gt; startDist + eps and
		/// top &gt; bottom + eps, and Flip swaps the two distances.
		/// </summary>
		public float startDist,
			endDist,
			bottom,
			top;
		/// <summary>
		/// Set between StartChanging and EndChanging. While it is set, UpdateInitialDimensions
		/// keeps the initial* snapshot unless it is forced.
		/// </summary>
		public bool isChanging;
		/// <summary>
		/// Centre and size captured when an interactive change begins, taken from the parametric
		/// rectangle.
		/// </summary>
		public float initialCentreX;
		public float initialCentreY;
		public float initialWidth;
		public float initialHeight;

		#region Plaster related
		private float _plasterSizeInMetre;
		/// <summary>
		/// The setter clamps to the range [0, wall.thickness / 2] given by GetPlasterRange. On a
		/// 0.16 wall, setting 0.1 stores 0.08.
		/// </summary>
		public float plasterSizeInMetre
		{
			get { return _plasterSizeInMetre; }
			set
			{
				GetPlasterRange(out float min, out float max);
				_plasterSizeInMetre = Mathf.Clamp(value, min, max);
			}
		}
		public float maxPlasterSizeInMetre => wall.thickness / 2f;
		#endregion

		public GameObject[] sides;
		/// <summary>
		/// Index 0 and 1 match the two wall sides. AttachOpening sets the sill and apron entries to
		/// null for doors, so readers must allow for null.
		/// </summary>
		public Skirting[] arch;
		public Skirting[] sill;
		public Skirting[] apron;
		public GameObject[] archObj;
		public GameObject[] sillObj;
		public GameObject[] apronObj;

		/// <summary>
		/// A single Dimension3D shared by all the Show* methods. DestroyDimensions clears it, and
		/// the next Show call builds a new one.
		/// </summary>
		public Dimension3D dimensions;
		/// <summary>
		/// One entry per MaterialIndex slot below Count, created in the constructor.
		/// </summary>
		public MaterialReference[] materialRefs;

		[HideInInspector] public Opening copiedFrom;

        /// <summary>
        /// Filled in pairs by SetSides. HasSides needs both entries to be non-null.
        /// </summary>
        public OpeningSide[] oSides { get; private set; }
		public bool HasSides => oSides != null && oSides[0] != null && oSides[1] != null;

		#region Flags
		/// <summary>
		/// Bit set of OpeningFlags. In this class only IsWindow is written, by AttachOpening.
		/// </summary>
		public int flags { get; private set; }
		#endregion
		#region Object Type
		public EmptyOpening emptyOpening { get; private set; }
        public Window window { get; private set; }
		public bool isBay => window != null && window.bayWindow != null;
		public BayWindow3DBuilder bay
		{
			get
			{
				if (!isBay)
					return null;

				return window.bayWindow;
			}
		}

		/// <summary>
		/// The bay flags feed mustStayOnFloor and mustStayOnCeiling. SnapToHorizontalLine never
		/// moves an opening that has a bay ceiling.
		/// </summary>
		public bool HasBayFloor => isBay && bay.isOnFloor;
		public bool HasBayCeiling => isBay && bay.isOnCeiling;
		public bool HasBayVerticalExtend => HasBayFloor || HasBayCeiling;

		/// <summary>
		/// True when top is within eps of the wall's internal height.
		/// </summary>
		public bool isOnTopLimit => Mathf.Abs( wall.internalHeight - top) < eps;
		public Door door { get; private set; }
        public bool isWindow => HasBit(OpeningFlags.IsWindow);
		/// <summary>
		/// Derived only from the flag, so a new opening with flags 0 counts as a door until
		/// AttachOpening sets IsWindow.
		/// </summary>
		public bool isDoor => !isWindow;
		/// <summary>
		/// True when neither a door nor a window is attached, even if an EmptyOpening object
		/// exists. UpdateOpeningDisplay skips these openings.
		/// </summary>
		public bool isEmpty => door == null && window == null;
		public bool mustStayOnFloor => isDoor || HasBayFloor;

		public bool mustStayOnCeiling => HasBayCeiling;
		/// <summary>
		/// Also true for any opening whose bottom is within eps of zero.
		/// </summary>
		public bool isOnFloor => mustStayOnFloor || bottom <= eps;
		public GameObject wallRim => emptyOpening != null ? emptyOpening.wallRim : null;
		#endregion


		// constructor
		public Opening( Wall parentWall )
		{
			// Starts as a 1 by 1 rectangle at the wall's parametric origin with no scene object
			// attached.
			flags = 0;
			startDist = 0;
			endDist = 1f;
			bottom = 0;
			top = 1f;
			window = null;
			door = null;
			emptyOpening = null;

			wall = parentWall;
			arch = new Skirting[2];
			sill = new Skirting[2];
			apron = new Skirting[2];
			archObj = new GameObject[2];
			sillObj = new GameObject[2];
			apronObj = new GameObject[2];

			// Each side gets a DOOR_ARCH architrave plus a sill and an apron. AttachOpening later
			// retypes the arch and removes or recreates the sill and apron.
			for( int i = 0; i < 2; i++ )
			{
				arch[i] = new Skirting( this, i, ProfileType.DOOR_ARCH, true );
				sill[i] = new Skirting( this, i, ProfileType.SILL, true );
				apron[i] = new Skirting( this, i, ProfileType.APRON, true );
				archObj[i] = sillObj[i] = apronObj[i] = null;
			}

			// Registers itself in the parent wall's opening list when a wall is given.
			if( wall != null ) wall.AddOpening(this);

			materialRefs = MaterialReference.CreateArray( (int)MaterialIndex.Count );
            snapLines = new OpeningSnapLineGroup( this );
		}

		public bool TryGetWall( out Wall parentWall )
		{
			parentWall = wall;
			return parentWall != null;
		}

		public void GetPlasterRange( out float minimumMetres, out float maxMetres )
		{
			minimumMetres = 0;
			maxMetres = maxPlasterSizeInMetre;
		}

		/// <summary>
		/// Maps a WallSide to its oSides slot. Any index outside 0..1 is logged and returns null.
		/// Requires SetSides to have run.
		/// </summary>
		public OpeningSide GetOpeningSide( WallSide side )
		{
			int sideIndex = side.GetSideIndex();

			if( sideIndex < 0 || sideIndex > 1 ) {
				Utils.LogError( "Unable to find related side" );
				return null;
			}
			
			return oSides[sideIndex];
		}

		public void LogOpening( string title = null )
		{
			// Without a title the message starts with "Opening ".
			string s = (title != null) ? title + ": " : "Opening ";

			s += description;

			Utils.Log( s );
		}

		public string description
		{
			get
			{
				// Reads wall.wallVecs[0], and door details when a door is attached, so the opening
				// needs a wall.
				string s = name + ": id " + Multiplayer.GetNetIdString(GetGameObject()) + ", start " + startDist + ", end " + endDist + ", bottom " + bottom + ", top " +
					top + ", floorHeight " + GetHeightOffset() + ", " + wall.wallVecs[0].ShortName();

				if( door != null ) {
					s += ", type " + door.type + ", doorThickness " + door.doorThickness + ", swing " + door.GetSwingSide() + ", hinge " + (door.hingeAtStart ? "start" : "end");
				}
				if( window != null ) s += ", sill " + sill[0].isEnabled + ", " + sill[1].isEnabled;
				return s;
			}
		}

		#region Adding & removing openings
		/// <summary>
		/// Final step after interactive creation. It refreshes the OpeningSide data and sets the
		/// plaster size to 0.1, clamped by the setter. It records an undo create entry and marks
		/// the area as updated only when a scene object exists.
		/// </summary>
		public void OnCreationComplete()
		{
			CameraController.self.createdNewItem = false;

			GameObject go = GetGameObject();
			OpeningSide.UpdateSides( this );
			plasterSizeInMetre = 0.1f;

			if( go != null )
			{
				UndoAction.Add( UndoType.CreateOpening, go, (short)UndoAction.Operation.Create, true );
				MainSystem.recentUpdatedArea.TryAddOpening(this);
			}
		}

		public bool IsValid()
		{
			// For example, start 1.0 and end 1.0005 is invalid because the width does not exceed
			// eps.
			return (this.endDist > ( this.startDist + eps ) && this.top > ( this.bottom + eps ));
		}

        public void Flip()
        {
			// After the swap, the old start position is now the end. Toggling hingeAtStart keeps
			// the door hinge at the same physical place.
			Utils.Swap( ref startDist, ref endDist );

			if( door != null ) door.hingeAtStart = !door.hingeAtStart;
			var b = bay;
		}
		#endregion

		#region Flags
		public bool HasBit(OpeningFlags bit)
		{
			return Utils.HasBit(flags, (int)bit);
		}

		public void ClearBit(OpeningFlags bit)
		{
			flags = Utils.ClearBits(flags, (int)bit);
		}

		public void SetBit(OpeningFlags bit)
		{
			flags = Utils.SetBits(flags, (int)bit);
		}
		#endregion

		#region Material
		/// <summary>
		/// Out-of-range slots, including Default (-1) and Count, return null.
		/// </summary>
		public MaterialReference GetMaterialRef( MaterialIndex materialIndex )
		{
			int ind = (int)materialIndex;

			if( ind < 0 || ind >= materialRefs.Length ) {
				return null;
			}

			return materialRefs[ind];
		}

		public void CopyMaterialFrom( MaterialIndex toIndex, Opening fromVec,
			MaterialIndex fromIndex = MaterialIndex.Default )
		{
			// toIndex must be a real slot, since its reference is dereferenced directly.
			if( fromIndex == MaterialIndex.Default ) fromIndex = toIndex;

			GetMaterialRef( toIndex ).Set( fromVec.GetMaterialRef( fromIndex ), null );
		}

		public void CopyAllMaterialsFrom( Opening fromVec )
		{
			// Copies slot i from the source into slot i of this opening for every entry.
			for( int i = 0; i < materialRefs.Length; i++ ) {
				CopyMaterialFrom( (MaterialIndex)i, fromVec );
			}
		}
		#endregion
		
		/// <summary>
		/// x spans startDist..endDist and y spans bottom..top. With withBorder, architrave, sill
		/// and apron sizes are added. For example, start 1, end 2 and a 0.07 side border give xMin
		/// 0.93 and xMax 2.07.
		/// </summary>
		public Rect GetParametricRect(int sideIndex = -1, bool withBorder = false)
		{
			Rect result = Rect.MinMaxRect(startDist, bottom, endDist, top);
			if (withBorder)
				result = AddBordersToRect(result, sideIndex);
			return result;
		}

		public Rect GetParametricRect(WallSide side, bool withBorder = false)
		{
			// A null side becomes -1, which makes the border helpers use the larger value of the
			// two sides.
			int sideIndex = side != null ? side.GetSideIndex() : -1;
			return GetParametricRect(sideIndex, withBorder);
		}

		public Rect AddBordersToRect(Rect openingRect, int sideIndex = -1)
		{
			GetOpeningBorders(out float arcLeftBorder, out float arcRightBorder, out float arcLowerBorder, out float arcUpperBorder, sideIndex);
			return Rect.MinMaxRect(openingRect.xMin - arcLeftBorder, openingRect.yMin - arcLowerBorder, openingRect.xMax + arcRightBorder, openingRect.yMax + arcUpperBorder);
		}

		/// <summary>
		/// Side borders are the architrave width plus the sill depth, the bottom border is the sill
		/// plus apron height (zero for doors), and the top border is the architrave height. A
		/// sliding-cavity door also reserves its full width on the hinge end for the pocket.
		/// </summary>
		public void GetOpeningBorders(out float leftBorder, out float rightBorder, out float bottomBorder, out float topBorder, int sideIndex = -1, bool includeArchs = true)
		{
			float additionalArcWidthStart = 0, additionalArcWidthEnd = 0;

			if (door != null && door.type == Door.Type.SlideCavity)
			{
				// For example, a 0.8 wide cavity door with hingeAtStart adds 0.8 to leftBorder
				// only.
				float additionalArcWidth = ArcWidth();
				additionalArcWidthStart = door.hingeAtStart ? additionalArcWidth : 0;
				additionalArcWidthEnd = door.hingeAtStart ? 0 : additionalArcWidth;
			}

			if (includeArchs)
			{
				// With sideIndex -1 each border uses the larger of the two sides.
				float archWidth = GetTotalArchWidth(sideIndex);
				leftBorder = archWidth + additionalArcWidthStart;
				rightBorder = archWidth + additionalArcWidthEnd;
				bottomBorder = GetTotalBottomArchHeight(sideIndex);
				topBorder = GetTotalTopArchHeight(sideIndex);
			}
			else
			{
				leftBorder = additionalArcWidthStart;
				rightBorder = additionalArcWidthEnd;
				bottomBorder = 0;
				topBorder = 0;
			}
		}

		public Bounds GetOpeningBounds()
		{
			// The centre is the storey-space midpoint of the chord at the wall's mid radius, and
			// its y is placed halfway between bottom and top.
			float height = Height();

			GetWorldEndPoints(out Vector3 start, out Vector3 end);

			Vector3 centre = (start + end) / 2;
			centre.y = bottom + height / 2;

			// The rotation is built from the chord direction the same way PutWindowOrDoorInOpening
			// builds an object's rotation.
			Vector3 dir = (end - start).normalized;
			float angle = Utils.RadToDeg(-Mathf.Atan2(dir.z, dir.x));
			Quaternion counterRotation = Quaternion.Euler(0, angle, 0);

			// The extent comes from points offset +0.5 and -0.5 from the mid radius. These are
			// converted to storey space and rotated, and diffX and diffZ are their separations.
			GetEndPoints(out start, out end, null, 0.5f);
			Vector3 worldStart = wall.WallToStoreySpace(start);
			worldStart = (counterRotation * worldStart);

			GetEndPoints(out start, out end, null, -0.5f);
			Vector3 worldEnd = wall.WallToStoreySpace(end);
			worldEnd = (counterRotation * worldEnd);

			float diffX = Mathf.Abs(worldStart.x - worldEnd.x);
			float diffZ = Mathf.Abs(worldStart.z - worldEnd.z);

			return new Bounds(centre, new Vector3(diffX, height, diffZ));
		}

		#region Compare, index and name
		public int CompareTo(Opening opening)
		{
			// A null opening sorts before this one. Openings with equal startDist compare as
			// equal.
			if( opening == null ) return 1;
			return this.startDist.CompareTo(opening.startDist);
		}

		public bool SameAs(Opening op)
		{
			// Exact float comparison with no eps, so 1.0 and 1.0000001 differ.
			return (startDist == op.startDist && endDist == op.endDist && bottom == op.bottom && top == op.top);
		}

		public int Index()
		{
			if( wall != null ) {
				for( int i = 0; i < wall.openings.Count; i++ ) {
					// The cast to object forces a reference comparison. Returns -1 when there is
					// no wall or the opening is not in its list.
					if( (object)(wall.openings[i]) == (object)this ) {
						return i;
					}
				}
			}

			return -1;
		}

		public string name
		{
			get
			{
				if( emptyOpening != null ) {
					return emptyOpening.name;
				}

				// Used when no scene object is attached.
				return "Opening";
			}
		}
		#endregion

		#region Size & positioning
		/// <summary>
		/// Straight distance between the end points at mid radius. On a straight wall it equals
		/// ArcWidth, and on a curved wall it is shorter than the chord of a wider arc.
		/// </summary>
		public float ChordWidth()
		{
			GetEndPoints( out Vector3 start, out Vector3 end );
			return ( end - start ).magnitude;
		}

		/// <summary>
		/// Parametric width along the wall, measured along the arc on curved walls.
		/// </summary>
		public float ArcWidth()
		{
			return endDist - startDist;
		}
		
		public float Height()
		{
			return top - bottom;
		}
		#endregion

		#region Getters
		public BaseObject GetBaseObject()
		{
			return emptyOpening;
		}

		public GameObject GetGameObject()
		{
			if( emptyOpening != null ) {
				return emptyOpening.gameObject;
			}
			return null;
		}

		public Transform GetTransform()
		{
			if( emptyOpening != null ) {
				return emptyOpening.transform;
			}
			return null;
		}

        public WallSide GetWallSide( int whichSide )
        {
            // Returns null when the opening has no wall.
            if( wall == null ) return null;
            return wall.GetSide( whichSide, null, this );
        }

        public WallVec GetWallVec( int whichSide )
        {
            if( wall == null ) return null;
            return wall.wallVecs[whichSide];
        }
		#endregion

		/// <summary>
		/// Takes the larger floorHeightOffset of the rooms on either side, never less than zero.
		/// Offsets of 0.15 and 0.3 give 0.3, and two negative offsets give 0.
		/// </summary>
		public float GetHeightOffset()
		{
			float offset = 0;
			WallSide side = GetWallSide( 0 );

			if( side != null && side.room != null && side.room.floorHeightOffset > offset )	offset = side.room.floorHeightOffset;

			side = GetWallSide( 1 );

			if( side != null && side.room != null && side.room.floorHeightOffset > offset )	offset = side.room.floorHeightOffset;

			return offset;
		}

		public void SetSides( OpeningSide side1, OpeningSide side2 )
		{
			// Always replaces the array, even if both arguments are null.
			oSides = new OpeningSide[2];

			oSides[0] = side1;
			oSides[1] = side2;
		}

		public void DestroySides()
		{
			// Does nothing unless both sides exist. Unity carries out the Destroy calls at the end
			// of the frame.
			if( !HasSides ) return;

			GameObject.Destroy( oSides[0].gameObject );
			GameObject.Destroy( oSides[1].gameObject );
			oSides = null;
		}

		/// <summary>
		/// Binds a scene object to this opening. Any previous door or window loses its back
		/// reference, and the cast leaves at most one of door and window non-null. The scene object
		/// is then parented under the wall with its local transform kept.
		/// </summary>
		public void AttachOpening( EmptyOpening _anyOpening, bool undoable = true, bool isInteractive = false )
		{
			if( door != null ) door.opening = null;
			door = _anyOpening as Door;

			if( window != null ) window.opening = null;
			window = _anyOpening as Window;

			CameraController.self.InformNewOpening( this );
			SceneTrackers.CreateOpening(this);

			OpeningSide.UpdateSides(this);

			emptyOpening = _anyOpening;
			emptyOpening.opening = this;
			emptyOpening.transform.SetParent( wall.transform, false );

			// A door, or an object that is not a window and sits at the floor without the IsWindow
			// flag, gets DOOR_ARCH. For example, a plain opening at bottom 0 gets a door arch, and
			// the same opening at bottom 0.9 gets a window arch.
			ProfileType typ = ProfileType.WINDOW_ARCH;			// default

			if( door != null || window == null && bottom <= eps && !HasBit( OpeningFlags.IsWindow ) ) {
				typ = ProfileType.DOOR_ARCH;
			}

			// Keeps the IsWindow flag in step with the arch type, so isWindow and isDoor follow
			// this decision.
			if( typ == ProfileType.WINDOW_ARCH ) SetBit(OpeningFlags.IsWindow);
			else ClearBit(OpeningFlags.IsWindow);

			for( int i = 0; i < 2; i++ ) {
				arch[i].type = typ;

				TextAsset ta;
				if( typ == ProfileType.DOOR_ARCH ) ta = ReadIFC.self.doorArchAsset;
				else ta = ReadIFC.self.windowArchAsset;

				string profileName = null;
				// The profile path is built from the asset name. It stays null when the asset is
				// missing.
				if( ta != null ) profileName = "Profiles/Skirting/" + ta.name;
				arch[i].SetProfile( profileName, ReadIFC.self.profileScale );
				arch[i].isEnabled = true;

				// Door openings lose their sills and aprons. A garage door placed interactively
				// also has its architraves disabled.
				if( typ == ProfileType.DOOR_ARCH ) {
					sill[i] = null;
					apron[i] = null;

					if( isInteractive && door != null && door.type == Door.Type.Garage ) {
						arch[i].isEnabled = false;
					}
				}
				else {
					// Recreates a sill or apron that an earlier door attach set to null.
					if( sill[i] == null ) sill[i] = new Skirting( this, i, ProfileType.SILL, true );
					if( apron[i] == null ) apron[i] = new Skirting( this, i, ProfileType.APRON, true );

					profileName = null;
					if( ReadIFC.self.sillAsset != null ) profileName = "Profiles/Sill/" + ReadIFC.self.sillAsset.name;
					sill[i].SetProfile( profileName, ReadIFC.self.profileScale );

					profileName = null;
					if( ReadIFC.self.apronAsset != null ) profileName = "Profiles/Skirting/" + ReadIFC.self.apronAsset.name;
					apron[i].SetProfile( profileName, ReadIFC.self.profileScale );
				}
			}

			CameraController.ApplyMaterialReference( wallRim, GetMaterialRef( MaterialIndex.WallRim ) );

			// A window-type empty opening with no window object gets its sills switched off.
			if( emptyOpening.isWindowOpening && window == null ) EnableAllSills( false, undoable );
		}

		/// <summary>
		/// Places the attached object in wall-local space. Centre uses the mid radius, ForwardSide
		/// uses sideA's surface, and any other alignment uses sideB. A door hinged at the end is
		/// anchored at the end point instead of the start.
		/// </summary>
		public void PutWindowOrDoorInOpening( WallAlign align, float zOffset = 0 )
		{
			Transform t = GetTransform();

			if( t == null ) return;

			Vector3 origin, tip, dirVector;
			WallSide side = null;

			if( align != WallAlign.Centre ) {
				wall.GetSides( out WallSide sideA, out WallSide sideB, null, this );			// look forwards

				if( align == WallAlign.ForwardSide ) {			// negative X axis
					side = sideA;
				}
				else {											// positive X axis
					side = sideB;
				}
			}

			GetEndPoints( out origin, out tip, side, zOffset );

			Vector3 transPos = origin;

			if( door != null && ! door.hingeAtStart ) transPos = tip;
			// Raises the object by the larger neighbouring room floor offset.
			transPos.y += GetHeightOffset();
			t.localPosition = transPos;

			dirVector = tip - origin;
			// Turns the object about Y so that its local X axis follows the start-to-end chord.
			float angle = Utils.RadToDeg( -Mathf.Atan2( dirVector.z, dirVector.x ) );
            t.localRotation = Quaternion.Euler( 0, angle, 0 );
		}


		#region Snap Onto Snap Line
		/// <summary>
		/// Change the parameters of opening vertically so it snaps onto given ParametricSnapLine
		/// </summary>
		public void SnapToHorizontalLine( ParametricSnapLine nearestSnapLine, ParametricSnapLine myHorizontalLine )
		{
			// Lines that do not belong to this opening's group are logged and ignored.
			if (!snapLines.IsLineOnGroup(myHorizontalLine))
			{
				Debug.LogError("Passed Horizontal line is invalid or not recognized by this opening");
				return;
			}

			/// compute the new parameters
			ComputeHorizontalSnaps(nearestSnapLine, myHorizontalLine, out float topResult, out float bottomResult);

			bool hasArchitraves = false;

			// Checks whether a sill or apron is enabled on either side.
			for (int i = 0; i < 2; i++)
				if (Skirting.IsEnabled(apron[i]) || (Skirting.IsEnabled(sill[i])))
				{
					hasArchitraves = true;
					break;
				}

			// Rejects a snap that would drop an opening with a sill or apron to floor level,
			// unless it has a bay floor.
			if (Utils.AlmostEqual(bottomResult, 0.0f, eps) && !HasBayFloor && hasArchitraves)
				return;

            // Bay ceilings are never moved by snapping.
            if (HasBayCeiling) {
                return;
            }
			
			// commit the new parameters
			this.SetTop(topResult);
			this.SetBottom(bottomResult);
		}

		/// <summary>
		/// Keeps the height and moves the whole opening so that the chosen edge lands on the
		/// snapped line's y. For example, bottom 0.9 and top 2.1 with the top snapped to 2.4 give
		/// bottom 1.2 and top 2.4. Any other line leaves both values unchanged.
		/// </summary>
		private void ComputeHorizontalSnaps(ParametricSnapLine snappedLine, ParametricSnapLine mySnapLine, out float topResult, out float bottomResult)
		{
			bottomResult = this.bottom;
			topResult = this.top;
			float snapVal = snappedLine.start.y;

			if (mySnapLine == snapLines.bottom)
			{
				bottomResult = snapVal;
				topResult = bottomResult + this.Height();
				return;
			}

			if (mySnapLine == snapLines.top)
			{
				topResult = snapVal;
				bottomResult = topResult - this.Height();
				return;
			}
		}


		/// <summary>
		/// Change the parameters of opening horizontally so it snaps onto given ParametricSnapLine
		/// </summary>
		public void SnapToVerticalLine( ParametricSnapLine nearestSnapLine, ParametricSnapLine myVerticalLine )
		{
			// A line on a different wall is ignored without logging.
			if (!nearestSnapLine.IsOnSameWall(myVerticalLine))
				return;

			if (!snapLines.IsLineOnGroup(myVerticalLine))
			{
				Debug.LogError("Passed Vertical Line is invalid or not recognized by this opening");
				return;
			}

			/// compute the new parameters
			ComputeVerticalSnaps( nearestSnapLine, myVerticalLine, out float startResult, out float endResult );

			/// commit the new parameters
			this.SetStart( startResult );
			this.SetEnd( endResult );
		}

		/// <summary>
		/// Keeps the width and moves the chosen edge to the snapped line's x. For example, start
		/// 1.0 and end 1.8 with the end snapped to 3.0 give start 2.2 and end 3.0.
		/// </summary>
		private void ComputeVerticalSnaps(ParametricSnapLine snappedLine, ParametricSnapLine mySnapLine, out float startResult, out float endResult)
		{
			startResult = this.startDist;
			endResult = this.endDist;
			float snapVal = snappedLine.start.x;

			if (mySnapLine == snapLines.start)
			{
				startResult = snapVal;
				endResult = snapVal + this.ArcWidth();
				return;
			}

			if (mySnapLine == snapLines.end)
			{
				endResult = snapVal;
				startResult = endResult - this.ArcWidth();
			}
		}
		#endregion

		#region Skirting decision calculations
		public bool WantArchitrave( int sideIndex )
		{
			// A null entry counts as not wanted.
			return (arch[sideIndex] != null && arch[sideIndex].isEnabled);
		}

		public bool WantArchitrave( Architrave side )
		{
			return WantArchitrave( (int)side );
		}

		public bool WantSill( int sideIndex )
		{
			return (sill[sideIndex] != null && sill[sideIndex].isEnabled);
		}

		/// <summary>
		/// For skirting, only openings whose bottom is below skirtingHeight - eps break it. A door
		/// at 0 with 0.1 skirting breaks it, and a window at 0.9 does not. For cornices, the
		/// opening breaks it unless top + archHeight stays at or below the wall height minus the
		/// cornice height at both architrave-extended ends. For example, with wall height 2.4,
		/// cornice 0.1, top 2.1 and arch 0.07, 2.17 ≤ 2.3, so the cornice is kept.
		/// </summary>
		public bool BreakSkirting(float skirtingHeight, float archHeight, bool isCornice)
		{
			// an opening below the skirting height will break it
			if (!isCornice && bottom >= skirtingHeight - eps)
				return false;
			
			if (isCornice)
			{
				float leftDist = wall.GetHeightAtDist(startDist - archHeight);
				float rightDist = wall.GetHeightAtDist(endDist + archHeight);
				float topDist = top + archHeight;

				if (topDist <= leftDist - skirtingHeight + eps && topDist <= rightDist - skirtingHeight + eps)
					return false;
			}

			return true;
		}
		#endregion

		/// <summary>
		/// Collects up to six entries, side by side in the order arch, sill, apron, skipping nulls.
		/// A door yields only its two arches.
		/// </summary>
		public List<Skirting> GetAllArchitraves()
		{
			List<Skirting> result = new List<Skirting>();

			for (int i = 0; i < 2; i++)
			{
				if (arch[i] != null)
					result.Add(arch[i]);
				if (sill[i] != null)
					result.Add(sill[i]);
				if (apron[i] != null)
					result.Add(apron[i]);
			}

			return result;
		}

        /// <summary>
        /// Storey-space midpoint of the chord at mid radius, at height bottom before conversion. On
        /// a curved wall this point lies inside the arc.
        /// </summary>
        public Vector3 GetCenter()
		{
			GetWorldEndPoints(out Vector3 start, out Vector3 end);
			return (start + end) / 2;
		}

        public void GetWorldEndPoints( out Vector3 startPt, out Vector3 endPt, WallSide side = null, float zOffset = 0 )
        {
            GetEndPoints( out Vector3 start, out Vector3 end, side, zOffset );

			startPt = wall.WallToStoreySpace(start);
			endPt = wall.WallToStoreySpace(end);
		}

		/// <summary>
		/// Returns wall-local points at height bottom. On straight walls x is the parametric
		/// distance and z is the radius. Curved walls place the points around the arc centre unless
		/// flattened is set.
		/// </summary>
		public void GetEndPoints( out Vector3 startPt, out Vector3 endPt, 
			WallSide side = null, float zOffset = 0, bool flattened = false )
		{
			float radius;

			// With a side, the radius is that side's radius or normal distance. Otherwise it is
			// the wall's mid radius. zOffset is added in both cases.
			if( side != null ) radius = side.RadiusOrNormDist(flattened) + zOffset;
			else radius = (wall.MidRadius(flattened) + zOffset);

			if( wall.IsCurved() && !flattened ) {
				// positive direction is counterclockwise

				Vector3 centreWS = wall.arcCentre;
				// Brought into the wall's local frame by InverseTransformPoint and flattened to y
				// 0.
				centreWS = wall.InverseTransformPoint( centreWS );		// world space centre
				centreWS.y = 0;

                float arcMag = centreWS.magnitude;
                // Angle of the local origin as seen from the arc centre. Distances along the wall
                // turn away from this angle.
                float gamma = Mathf.Atan2( -centreWS.z, -centreWS.x );		// angle from X axis to (O - C)

                float alpha;
                // Arc length divided by arcMag gives the angle. For example, arcMag 5 and
                // startDist 1 give 0.2 rad, subtracted on clockwise walls and added otherwise.
                if (wall.IsCurvedClockwise())
                    alpha = (gamma - startDist / arcMag);
                else
                    alpha = (gamma + startDist / arcMag);

                Vector3 dir = new Vector3( Mathf.Cos( alpha ), 0, Mathf.Sin( alpha ) );

                startPt = centreWS + dir * radius;

				if (wall.IsCurvedClockwise())
					alpha = (gamma - endDist / arcMag);
				else
					alpha = (gamma + endDist / arcMag);

				dir = new Vector3( Mathf.Cos( alpha ), 0, Mathf.Sin( alpha ) );

				endPt = centreWS + dir * radius;
                startPt.y = bottom;
                endPt.y = bottom;
            }
            else {
                startPt = new Vector3(startDist, bottom, radius);
				endPt = new Vector3(endDist, bottom, radius);
			}
		}

		#region Skirting finders
		public Skirting GetSkirtingOfRoom( ApplyType type, ArchRoom room )
		{
			// Door and window arch types share the arch array. Any other type returns null.
			switch( type ) {
			case ApplyType.DOOR_ARCH:
			case ApplyType.WINDOW_ARCH:
				return GetSkirtingOfRoom( arch, room );
			case ApplyType.SILL:
				return GetSkirtingOfRoom( sill, room );
			case ApplyType.APRON:
				return GetSkirtingOfRoom( apron, room );
			}

			return null;
		}

		public void EnableAllArchs( bool flag )
		{
			EnableAllSkirtings( arch, flag, true );
		}

		public void EnableAllAprons( bool flag )
		{
			EnableAllSkirtings( apron, flag, true );
		}

		public void EnableAllSills( bool flag, bool undoable = true )
		{
			EnableAllSkirtings( sill, flag, undoable );
		}
		
		/// <summary>
		/// Null entries are skipped. Architraves and aprons are always switched with undo
		/// recording, and sills only when undoable is set.
		/// </summary>
		void EnableAllSkirtings( Skirting[] skirtings, bool enable, bool undoable = true )
		{
			int count = skirtings.Length;

			for( int i = 0; i < count; i++ ) {
				if( skirtings[i] != null ) skirtings[i].EnableSkirting( enable, undoable );
			}
		}

		public Skirting GetApronOfRoom( ArchRoom room )
		{
			return GetSkirtingOfRoom( apron, room );
		}

		public Skirting GetSillOfRoom( ArchRoom room )
		{
			return GetSkirtingOfRoom( sill, room );
		}

		public Skirting GetArchOfRoom( ArchRoom room )
		{
			return GetSkirtingOfRoom( arch, room );
		}

		/// <summary>
		/// Returns the first side's skirting inside the room, checking side 0 before side 1.
		/// </summary>
		private Skirting GetSkirtingOfRoom( Skirting[] skirtings, ArchRoom room )
		{
			int count = skirtings.Length;

			for( int i = 0; i < count; i++ ) {
				Skirting skirting = skirtings[i];

				if( skirting != null ) {
					if( skirting.IsInsideRoom( room ) ) return skirting;
				}
			}

			return null;
		}
		#endregion
		
        public void RequestRoomUpdates(bool updateLightingToo = true)
		{
            if( wall != null )
			{
				// Requests a rebuild for the apparent rooms on both wall sides.
				ArchRoom room = wall.wallVecs[ 0 ].apparentRoom;
				if( room != null ) room.RequestGeometryUpdate(updateLightingToo);

				room = wall.wallVecs[ 1 ].apparentRoom;
				if( room != null ) room.RequestGeometryUpdate(updateLightingToo);
			}
		}

		public void RequestWallRoomUpdates()
		{
			// Marks the wall for a sketch update. Bays also ask both rooms for geometry and
			// lighting updates.
			CameraController.self.sketch.AddUpdatedWalls(this.wall);

			if (isBay)
				RequestRoomUpdates();
		}

		/// <summary>
		/// Tear-down order: scene trackers first, then the undo record, dimension lines, materials
		/// and selection, skirting objects, removal from the wall list, and finally unparenting and
		/// destroying the object.
		/// </summary>
		public void Delete(bool updateUndo = false)
		{
			SceneTrackers.DestroyOpening(this);

            BaseObject baseObjAttached = GetBaseObject();

            if ( updateUndo || UndoAction.isOpen ) {             // no need to wrap these operations with BeginOperation and CompleteOperation since it's DONE already
                // Adds a new delete undo record unless the object is already in undo. In that
                // case, while an action is open, it locates the current node instead. Needs a
                // scene object.
                if (!baseObjAttached.HasBit(BaseFlags.AddedToUndo))
                    UndoAction.Add(UndoType.DeleteOpening, GetGameObject(), (short)UndoAction.Operation.Delete, true);
                else if (UndoAction.isOpen)
                    UndoAction.FindCurrentNode(GetGameObject(), (short)UndoAction.Operation.Delete);
            }

			DestroyDimensions();

			Transform trans = GetTransform();
			if( trans != null ) {
				Utils.DestroyMaterials( trans.gameObject );

				if( CameraController.self.IsFocused( trans.gameObject ) ) {
					CameraController.self.Deselect();
				}
			}

			for( int i = 0; i < 2; i++ ) {
				if( arch[i] != null ) arch[i].DeleteSkirtingObjects();
				if( sill[i] != null ) sill[i].DeleteSkirtingObjects();
				if( apron[i] != null ) apron[i].DeleteSkirtingObjects();
			}

			// The index is found before the list is changed. A value of -1 skips removal.
			int index = Index();

			if( index != -1 ) wall.RemoveOpening( index );

			if( trans != null ) {
				// Unparented before destruction so it leaves the wall's hierarchy at once.
				trans.SetParent( null );
				Utils.DestroyObject( trans.gameObject );
			}
		}
		
		public void UpdateInitialDimensions(bool force = false)
		{
			// The | evaluates both operands, but with plain bools the result matches ||.
			if (!isChanging | force)
			{
				this.initialCentreX = (startDist + endDist) / 2;
				this.initialCentreY = (bottom + top) / 2;
				this.initialWidth = this.ArcWidth();
				this.initialHeight = this.Height();
			}
		}

		public void UnhighlightWallRim()
		{
			if( wallRim != null ) {
				CameraController.sceneHighlighter.Highlight( wallRim, false );
			}
		}

		/// <summary>
		/// Opens a long undo action and forces a fresh snapshot before isChanging is set. It then
		/// requests multiplayer ownership of the object. UndoType.Unknown skips recording an undo
		/// entry.
		/// </summary>
		public void StartChanging( UndoType undoType = UndoType.Unknown )
		{
			UndoAction.StartLongAction();
			UpdateInitialDimensions(true);
			this.isChanging = true;

			// deselect local selection
			UnhighlightWallRim();

			GameObject openingObj = GetGameObject();
			UndoMultiplayer.instance.RequestOwnershipAndSendLostOwnership(openingObj);

			if( undoType != UndoType.Unknown ) {
				UndoAction.Add(undoType, openingObj, 0, true);
			}
		}

		/// <summary>
		/// Clears the changing state and marks the area as updated. No undo action is closed here.
		/// </summary>
		public void EndChanging()
		{
			this.isChanging = false;
			MainSystem.recentUpdatedArea.TryAddOpening(this);
		}

		/// <summary>
		/// Applies only the edges flagged in the mask, in the order start, end, top, bottom. The
		/// wall is marked for update every time.
		/// </summary>
		public void Resize(float startSize, float endSize, float topSize, float bottomSize, RectMask movableSides)
		{
			if( movableSides.HasFlag(RectMask.Left) ) this.SetStart(startSize);
			if( movableSides.HasFlag(RectMask.Right) ) this.SetEnd(endSize);
			if( movableSides.HasFlag(RectMask.Top) ) this.SetTop(topSize);
			if( movableSides.HasFlag(RectMask.Bottom) ) this.SetBottom(bottomSize);

			wall.NeedUpdate();
		}

        public Opening SetStart(float start) {
            // Requests room updates without lighting only when the value changes by more than eps
            // and the opening is at floor level. Moving a door start from 1.0 to 1.2 triggers
            // this; moving a window at 0.9 does not.
            if (!Utils.AlmostEqual(start, startDist, eps) && bottom <= eps) {
                this.RequestRoomUpdates(false);
            }

            this.startDist = start;
            return this;
        }

        public Opening SetEnd(float end) {
			if (!Utils.AlmostEqual(end, endDist, eps) && bottom <= eps)
			{
				this.RequestRoomUpdates(false);
			}

			this.endDist = end;
            return this;
        }

        public Opening SetBottom(float _bottom) {
            // Triggers only when the bottom crosses the floor threshold. 0 to 0.5 triggers, and
            // 0.9 to 1.0 does not.
            if( (bottom <= eps) != (_bottom <= eps) ) this.RequestRoomUpdates(false);

            this.bottom = _bottom;
            return this;
        }

        /// <summary>
        /// Never requests room updates.
        /// </summary>
        public Opening SetTop(float _top) {
            this.top = _top;
            return this;
        }

		public bool IsDistanceInOpening(float dist, int sideIndex = -1)
		{
			// Strict test against the bordered rectangle, so a point on an edge is outside.
			Rect paramRect = GetParametricRect(sideIndex, true);
			return (dist > paramRect.xMin && dist < paramRect.xMax);
		}

		public bool isHeightInOpening(float height, int sideIndex = -1)
		{
			Rect paramRect = this.GetParametricRect(sideIndex, true);
			return (height > paramRect.yMin && height < paramRect.yMax);
		}

		public void SetWallParent(Wall _wall)
		{
			// Leaving a wall with a bay that extends to the floor or ceiling makes the old wall's
			// interior rooms rebuild fully.
			if (_wall != this.wall && this.wall != null && HasBayVerticalExtend)
			{
				ArchRoom apparentRoom = this.wall.wallVecs[0].apparentRoom;
				if (apparentRoom != null && apparentRoom.isInterior)
					apparentRoom.RequestGeometryUpdate(true);

				apparentRoom = this.wall.wallVecs[1].apparentRoom;
				if (apparentRoom != null && apparentRoom.isInterior)
					apparentRoom.RequestGeometryUpdate(true);
			}

			this.wall = _wall;
			// A null wall leaves the transform unparented. The wall opening lists are not touched
			// here.
			Transform wallDisp = wall ? this.wall.transform : null;
			Transform trans = GetTransform();

			if (trans != null)
				trans.SetParent(wallDisp);
		}

		public Vector3 GetWorldStartPt()
		{
			Vector3 startPt, endPt;
			GetWorldEndPoints(out startPt, out endPt);
			return startPt;
		}

		public Vector3 GetWorldEndPt()
		{
			Vector3 startPt, endPt;
			GetWorldEndPoints(out startPt, out endPt);
			return endPt;
		}

		public float GetArchHeight( int whichSide )
		{
			// Clamps the side to 0 or 1, so -3 reads side 0 and 5 reads side 1.
			whichSide = (int)Mathf.Clamp01( (float)whichSide );

			if( arch == null ) return 0;
			return arch[whichSide].GetHeight();
		}

		/// <summary>
		/// Both arch entries must be non-null. Side -1 returns the taller of the two.
		/// </summary>
		public float GetTotalTopArchHeight(int sideIndex = -1)
		{
			if (sideIndex >= 0)
			{
				return arch[sideIndex].GetHeight();
			}
			else
				return Mathf.Max(arch[0].GetHeight(), arch[1].GetHeight());
		}

		/// <summary>
		/// Doors have no bottom border. For windows the border is sill height plus apron height,
		/// and side -1 takes the larger sum of the two sides.
		/// </summary>
		public float GetTotalBottomArchHeight( int sideIndex = -1 )
		{
			if( isDoor )
				return 0;

			if (sideIndex >= 0)
			{
				return Skirting.GetHeight(sill[sideIndex]) + Skirting.GetHeight(apron[sideIndex]);
			}
			else
				return Mathf.Max(Skirting.GetHeight(sill[0]) + Skirting.GetHeight(apron[0]), Skirting.GetHeight(sill[1]) + Skirting.GetHeight(apron[1]));
		}

		/// <summary>
		/// Architrave height (its face width beside the opening) plus sill depth. For example, 0.07
		/// and 0.03 give 0.1. Side -1 takes the larger of the two sides.
		/// </summary>
		public float GetTotalArchWidth(int sideIndex = -1)
		{
			float str0Depth = Skirting.GetDepth(sill[0]);
			float str1Depth = Skirting.GetDepth(sill[1]);

			if (sideIndex == 0)
			{
				return arch[sideIndex].GetHeight() + str0Depth;
			}
			else if (sideIndex == 1)
			{
				return arch[sideIndex].GetHeight() + str1Depth;
			}
			else
				return Mathf.Max(arch[0].GetHeight() + str0Depth, arch[1].GetHeight() + str1Depth);
		}

		/// <summary>
		/// Returns the parametric distance required to allow the passed extent to exist between this opening and it's neighbours, or wall edges
		/// </summary>
		public void GetBorderTrimDist(float extent, WallSide side, out float? startTrimDist, out float? endTrimDist)
		{
			startTrimDist = null;
			endTrimDist = null;

			// Assumes the list is ordered along the wall, so lower indices are scanned as openings
			// before this one.
			int thisIndex = wall.openings.IndexOf(this);
			GetOpeningBorders(out float leftBorder, out float rightBorder, out float bottomBorder, out float topBorder);
			float allowStartDist = this.startDist;

			for (int i = (thisIndex - 1); i >= 0; i--)
			{
				Opening precedingOpening = wall.openings[i];

				// Neighbours that do not overlap vertically, beyond eps, are ignored.
				if (precedingOpening.bottom >= (this.top - eps)) continue;
				if (precedingOpening.top <= (this.bottom + eps)) continue;

				// A neighbour that touches or overlaps fixes the trim at this opening's own start
				// and stops the scan.
				if (precedingOpening.endDist >= (this.startDist - eps))
				{
					allowStartDist = this.startDist;
					startTrimDist = allowStartDist;
					break;
				}

				precedingOpening.GetOpeningBorders(out float leftBorder2, out float rightBorder2, out float bottomBorder2, out float topBorder2);

				// When the two borders would collide, the split point between the neighbour's end
				// and this start is weighted by the borders. For example, borders 0.05 and 0.1
				// give a ratio of 1/3. The scan continues, so a farther neighbour can overwrite
				// the value.
				if (precedingOpening.endDist + rightBorder2 > this.startDist - leftBorder)
				{
					float ratio = rightBorder2 / (rightBorder2 + leftBorder);
					float distBetweenOpenings = Utils.Interp(precedingOpening.endDist, this.startDist, ratio);
					if (distBetweenOpenings < allowStartDist)
						startTrimDist = distBetweenOpenings;
				}
			}

			float allowedEndDist = this.endDist;

			for (int i = (thisIndex + 1); i < wall.openings.Count; i++)
			{
				Opening followingOpening = wall.openings[i];

				if (followingOpening.bottom >= (this.top - eps)) continue;
				if (followingOpening.top <= (this.bottom + eps)) continue;

				// Mirrors the start scan for the following openings. Touching ends the scan, and
				// colliding borders weight the split by rightBorder / (rightBorder + leftBorder2).
				if (followingOpening.startDist <= (this.endDist + eps))
				{
					allowedEndDist = this.endDist;
					endTrimDist = allowedEndDist;
					break;
				}

				followingOpening.GetOpeningBorders(out float leftBorder2, out float rightBorder2, out float bottomBorder2, out float topBorder2);

				if (this.endDist + rightBorder > followingOpening.startDist - leftBorder2)
				{
					float ratio = rightBorder / (rightBorder + leftBorder2);
					float distBetweenOpenings = Utils.Interp(this.endDist, followingOpening.startDist, ratio);

					if (distBetweenOpenings > allowedEndDist)
						endTrimDist = distBetweenOpenings;
				}
			}

			#region Wall side end limits

			// The side's end points are converted to parametric x and ordered. side must be
			// non-null.
			float sideStart = side.wall.StoreySpaceToParametric(side.start).x;
			float sideEnd = side.wall.StoreySpaceToParametric(side.end).x;

			if (sideStart > sideEnd)	Utils.Swap(ref sideStart, ref sideEnd);

			// Applies only when no neighbour set a trim. For example, start 0.05, extent 0.1 and
			// sideStart 0 give left -0.05, so the trim becomes 0.
			float left = this.startDist - extent;

			if (startTrimDist == null && left < sideStart)
				startTrimDist = sideStart;

			float right = this.endDist + extent;

			if (endTrimDist == null && right > sideEnd)
				endTrimDist = sideEnd;

			#endregion
		}

        public static void UpdateOpeningDisplay()
        {
            CameraController cam = CameraController.self;

            totalNumOpenings = 0;
            numDisplayed = 0;

            for (Storey storey = Storey.lowest; storey != null; storey = storey.nextAbove)
            {
                // Inactive storeys are skipped unless preview mode is on, which treats every
                // storey as current.
                if (!storey.gameObject.activeSelf && !cam.previewMode)
                    continue;

                bool isCurStorey = true;

                if (!cam.previewMode)
                    isCurStorey = (storey == cam.currentStorey);

                Vector3 camPos, camDir;
                camPos = storey.GetCameraPos();
                camDir = storey.GetCameraDir();

                // World length of one screen centimetre on this storey, scaled into hide
                // thresholds for exterior and interior walls.
                float worldPerScreenCm = storey.ScreenCMToWorld(1f);

                float hiddenSize = worldPerScreenCm * cam.openingHideCms;
                float hiddenSizeInterior = worldPerScreenCm * cam.openingHideCmsInterior;

                bool belowIsOnTop = false;
                // True for non-current storeys other than the one directly below the current
                // storey.
                if (!isCurStorey && cam.currentStorey != null && storey != cam.currentStorey.nextBelow)
                    belowIsOnTop = true;

                for (Wall wall = storey.firstWall; wall != null; wall = wall.nextWall)
                {
                    bool hideThisWallsOpenings = false;
                    float hiddenSizeApparent = hiddenSize;

                    // Interior walls on other storeys are either fully hidden or tested with the
                    // interior threshold.
                    if (!isCurStorey && !wall.HasExteriorSide())
                    {
                        if (belowIsOnTop)
                            hideThisWallsOpenings = true;
                        else
                            hiddenSizeApparent = hiddenSizeInterior;
                    }

                    // Uses the smaller accessibleDepth of the two apparent rooms. A wall with no
                    // rooms keeps int.MaxValue and is hidden.
                    if (!hideThisWallsOpenings && ArchRoom.accessibleRooms.Count > 0)
                    {
                        int accessibleDepth = int.MaxValue;
                        ArchRoom apparentRoom = wall.wallVecs[0].apparentRoom;
                        if (apparentRoom != null)
                            accessibleDepth = apparentRoom.accessibleDepth;
                        apparentRoom = wall.wallVecs[1].apparentRoom;
                        if (apparentRoom != null && apparentRoom.accessibleDepth < accessibleDepth)
                            accessibleDepth = apparentRoom.accessibleDepth;

                        if (accessibleDepth > maxAccessibleDepthForOpenings)
                            hideThisWallsOpenings = true;
                    }

                    for (int openingIndex = 0; openingIndex < wall.openings.Count; openingIndex++)
                    {
                        Opening opening = wall.openings[openingIndex];

                        if (opening.isEmpty) continue;

                        totalNumOpenings++;

                        // handle displaying/undisplaying the doors and windows themselves
                        GameObject openingObj = opening.GetGameObject();
                        if (openingObj == null) continue;

                        bool enableOpeningObject = false;

                        if (!hideThisWallsOpenings)
                        {
                            Vector3 worldCentre = opening.GetCenter();
                            // The threshold grows with depth along the view. For example, a
                            // threshold of 0.01 at depth 20 gives 0.2, and a 0.9 by 2.1 door
                            // averages 1.5 and stays visible.
                            float dot = Vector3.Dot(worldCentre - camPos, camDir);
                            float min = hiddenSizeApparent * dot;
                            float size = (opening.ArcWidth() + opening.Height()) / 2;

                            enableOpeningObject = (size > min);
                            if (enableOpeningObject)
                                numDisplayed++;
                        }

                        // Applied on every pass, so hidden objects reappear once they pass the
                        // test.
                        openingObj.SetActive(enableOpeningObject);
                    }
                }
            }
        }

        public void DestroyDimensions()
        {
            if( dimensions != null ) {
                dimensions.DestroyDimensions();
                dimensions = null;
            }
        }

        public void ShowDistanceLinesFromWall(bool show, int whichSide = 0)
		{
            // Clears any size lines first, because ShowSizeOfOpening(false) destroys the shared
            // dimensions.
            ShowSizeOfOpening( false );

            if( !show || MainSystem.shared.sketchMode ) {
                DestroyDimensions();
                return;
            }

            WallSide wallSide = GetWallSide( whichSide );

            if( wallSide == null ) return;

            Vector3 centreWS = GetCenter();
            Vector3 wsSideStart = wallSide.start;
            Vector3 wsSideEnd = wallSide.end;

            // For side 1 the opening's end points are swapped so that the Left and Right lines
            // pair with the matching side ends.
            Vector3 wsOpeningStart = ( whichSide == 0 ) ? GetWorldStartPt() : GetWorldEndPt();
            Vector3 wsOpeningEnd = ( whichSide == 0 ) ? GetWorldEndPt() : GetWorldStartPt();

            float yOffset = wall.transform.position.y + GetHeightOffset();

			Vector3 wsCentreTop = new Vector3( centreWS.x, yOffset + top, centreWS.z );
			Vector3 wsCentreBtm = new Vector3( centreWS.x, yOffset + bottom, centreWS.z );

			float floorOffset = wall.transform.position.y + wall.GetFloorOffset( whichSide );
			Vector3 wsCentreBtm2 = new Vector3(centreWS.x, floorOffset, centreWS.z);
			Vector3 wsCentreTop2 = new Vector3(centreWS.x, wall.transform.position.y + wall.internalHeight, centreWS.z);

            float midY;
			midY = (wsCentreTop - wsCentreBtm).magnitude / 2;

            // All four horizontal points sit at half the opening height above centreWS.y plus
            // yOffset.
            wsSideStart.y = wsOpeningStart.y = wsSideEnd.y = wsOpeningEnd.y = centreWS.y + midY + yOffset;
            bool wasNull = (dimensions == null);

            if( dimensions == null ) {
                dimensions = new Dimension3D( CameraController.self.camDimension );
            }

            // Opening points are clamped into the x and z range of the side so that the distance
            // lines cannot run past the side's ends.
            if( wsSideStart.x > wsSideEnd.x ) {
                wsOpeningStart.x = Mathf.Clamp( wsOpeningStart.x, wsSideEnd.x, wsSideStart.x );
                wsOpeningEnd.x = Mathf.Clamp( wsOpeningEnd.x, wsSideEnd.x, wsSideStart.x );
            }
            else {
                wsOpeningStart.x = Mathf.Clamp( wsOpeningStart.x, wsSideStart.x, wsSideEnd.x );
                wsOpeningEnd.x = Mathf.Clamp( wsOpeningEnd.x, wsSideStart.x, wsSideEnd.x );
            }

            if( wsSideStart.z > wsSideEnd.z ) {
                wsOpeningStart.z = Mathf.Clamp( wsOpeningStart.z, wsSideEnd.z, wsSideStart.z );
                wsOpeningEnd.z = Mathf.Clamp( wsOpeningEnd.z, wsSideEnd.z, wsSideStart.z );
            }
            else {
                wsOpeningStart.z = Mathf.Clamp( wsOpeningStart.z, wsSideStart.z, wsSideEnd.z );
                wsOpeningEnd.z = Mathf.Clamp( wsOpeningEnd.z, wsSideStart.z, wsSideEnd.z );
            }

            dimensions.DrawDimensionLine( Dimension3D.LinePosition.Left, wsSideStart, wsOpeningStart, null, "Bars", 20 );
            dimensions.DrawDimensionLine( Dimension3D.LinePosition.Right, wsSideEnd, wsOpeningEnd, null, "Bars", 20 );
            // The top line runs from the wall's internal height down to the opening top. Only
            // windows and window-type openings get a bottom line from the floor.
            dimensions.DrawDimensionLine( Dimension3D.LinePosition.Top, wsCentreTop2, wsCentreTop, null, "Bars", 20 );

			if (emptyOpening.isWindowOpening || this.window != null) {
				dimensions.DrawDimensionLine( Dimension3D.LinePosition.Bottom, wsCentreBtm2, wsCentreBtm, null, "Bars", 20 );
			}

            // Only a newly created set is marked update-only, parented and labelled. Later calls
            // just redraw its lines.
            if( wasNull ) {
                dimensions.updateOnly = true;
                dimensions.SetLinesParent( dimensions.go.transform );
                dimensions.ShowDimensionLabels();
            }
        }

        public void ShowSizeOfOpening( bool show, int whichSide = 0 )
        {
            if( !show || MainSystem.shared.sketchMode ) {
                DestroyDimensions();
                return;
            }

            float yOffset = wall.transform.position.y + GetHeightOffset();

            Vector3 centreWS = GetCenter();
            Vector3 wsOpeningStart = GetWorldStartPt();
            Vector3 wsOpeningEnd = GetWorldEndPt();

            wsOpeningStart.y = wsOpeningEnd.y = centreWS.y;

            Vector3 difference = wsOpeningEnd - wsOpeningStart;

            float distanceFromOpeningLength = difference.magnitude;
            // The vertical line sits 20% along the width for side 0 and 80% for side 1.
            if( whichSide == 0 ) distanceFromOpeningLength *= 0.2f;
            else distanceFromOpeningLength *= 0.8f;

            difference.Normalize();

            Vector3 wsHorizontalDimensionLineStart = difference * ( distanceFromOpeningLength ) + wsOpeningStart;
            Vector3 wsVerticalDimensionLineStart = new Vector3( wsHorizontalDimensionLineStart.x, yOffset + top, wsHorizontalDimensionLineStart.z );
            Vector3 wsVerticalDimensionLineEnd = new Vector3( wsHorizontalDimensionLineStart.x, yOffset + bottom, wsHorizontalDimensionLineStart.z );

            Vector3 difference2 = wsVerticalDimensionLineStart - wsVerticalDimensionLineEnd;
            float verticalDimensionLineLength = difference2.magnitude;

            verticalDimensionLineLength *= 0.1f;

            Vector3 difference3 = difference2 * ( verticalDimensionLineLength ) + wsVerticalDimensionLineEnd;

            wsOpeningStart.y = wsOpeningEnd.y = difference3.y;

            bool wasNull = (dimensions == null);

            if( dimensions == null ) dimensions = new Dimension3D( CameraController.self.camDimension );

            dimensions.DrawDimensionLine( Dimension3D.LinePosition.Horizontal, wsOpeningStart, wsOpeningEnd, null, "Bars", 20 );
            dimensions.DrawDimensionLine( Dimension3D.LinePosition.Vertical, wsVerticalDimensionLineStart, wsVerticalDimensionLineEnd, null, "Bars", 20 );

            if( wasNull ) {
                dimensions.updateOnly = true;
                dimensions.SetLinesParent( dimensions.go.transform );
                dimensions.ShowDimensionLabels();
            }
        }

		public void ShowHorizontalMeasurmentLines(bool show, int whichSide = 0)
		{
			if (!show || MainSystem.shared.sketchMode)	{
				DestroyDimensions();
				return;
			}

			float yOffset = wall.transform.position.y + GetHeightOffset();
			WallSide wallSide = GetWallSide(whichSide);
			// GetWallSide must return a side here, since its ends are read without a null check.
			Vector3 centreWS = GetCenter(), wsSideStart = wallSide.start, wsSideEnd = wallSide.end;
			Vector3 wsOpeningStart = (whichSide == 0) ? GetWorldStartPt() : GetWorldEndPt(), wsOpeningEnd = (whichSide == 0) ? GetWorldEndPt() : GetWorldStartPt();
			Vector3 wsCentreTop = new Vector3(centreWS.x, yOffset + top, centreWS.z), wsCentreBtm = new Vector3(centreWS.x, yOffset + bottom, centreWS.z);
			
			float midY = (wsCentreTop - wsCentreBtm).magnitude / 2;
			wsSideStart.y = wsOpeningStart.y = wsSideEnd.y = wsOpeningEnd.y = centreWS.y + midY + yOffset;
			bool wasNull = (dimensions == null);

			if (dimensions == null)
				dimensions = new Dimension3D(CameraController.self.camDimension);

			// Same layout as the distance lines but without clamping, plus a line across the
			// opening width.
			dimensions.DrawDimensionLine(Dimension3D.LinePosition.Horizontal, wsOpeningStart, wsOpeningEnd, null, "Bars", 20);
			dimensions.DrawDimensionLine(Dimension3D.LinePosition.Left, wsSideStart, wsOpeningStart, null, "Bars", 20);
			dimensions.DrawDimensionLine(Dimension3D.LinePosition.Right, wsSideEnd, wsOpeningEnd, null, "Bars", 20);

			if (wasNull)
			{
				dimensions.updateOnly = true;
				dimensions.SetLinesParent(dimensions.go.transform);
				dimensions.ShowDimensionLabels();
			}
		}

		public void ShowVerticalMeasurmentLines(bool show, int whichSide = 0)
		{
			if (!show || MainSystem.shared.sketchMode)	{
				DestroyDimensions();
				return;
			}

			float yOffset = wall.transform.position.y + GetHeightOffset();
			Vector3 centreWS = GetCenter(),
					wsCentreTop = new Vector3(centreWS.x, yOffset + top, centreWS.z), wsCentreBtm = new Vector3(centreWS.x, yOffset + bottom, centreWS.z);
			float floorOffset = wall.transform.position.y + wall.GetFloorOffset(whichSide);
			Vector3 wsCentreBtm2 = new Vector3(centreWS.x, floorOffset, centreWS.z);
			Vector3 wsCentreTop2 = new Vector3(centreWS.x, wall.transform.position.y + wall.internalHeight, centreWS.z);
			bool wasNull = (dimensions == null);

			if (dimensions == null)
				dimensions = new Dimension3D(CameraController.self.camDimension);

			// Any existing set is destroyed and a new one is created. wasNull is then forced true,
			// so the label setup always runs.
			DestroyDimensions();

			dimensions = new Dimension3D(CameraController.self.camDimension);
			wasNull = true;

			dimensions.DrawDimensionLine(Dimension3D.LinePosition.Top, wsCentreTop2, wsCentreTop, null, "Bars", 20);
			dimensions.DrawDimensionLine(Dimension3D.LinePosition.Vertical, wsCentreTop, wsCentreBtm, null, "Bars", 20);

			// Bottom line from the floor offset to the opening bottom, drawn only for windows and
			// window-type openings.
			if (emptyOpening.isWindowOpening || this.window != null) {
				dimensions.DrawDimensionLine(Dimension3D.LinePosition.Bottom, wsCentreBtm2, wsCentreBtm, null, "Bars", 20);
			}

			if (wasNull)
			{
				dimensions.updateOnly = true;
				dimensions.SetLinesParent(dimensions.go.transform);
				dimensions.ShowDimensionLabels();
			}
		}
		
		/// <summary>
		/// Order: the door flag (only with a scene object), the four extents, the lock mask (0
		/// without an object), interleaved arch, sill and apron per side, materials, side and
		/// plaster data, then plaster size.
		/// </summary>
		public void Write(ApexFormat io)
		{
			if (emptyOpening != null)
				io.WriteBool(isDoor);

			io.WriteFloat(startDist);
			io.WriteFloat(endDist);
			io.WriteFloat(bottom);
			io.WriteFloat(top);
            io.WriteInt(emptyOpening != null ? (int)emptyOpening.lockMask : 0);

            for ( int i = 0; i < 2; i++ ) {
                io.WriteSkirting( arch[i] );
                io.WriteSkirting( sill[i] );
                io.WriteSkirting( apron[i] );
            }

            io.Write( ref materialRefs );

			OpeningSide.WriteSides( io, this );
			OpeningSide.WritePlasters( io, this );
			io.WriteFloat( plasterSizeInMetre );
		}

		/// <summary>
		/// With the Create flag, builds a new opening on io.wall. Otherwise it reuses the object's
		/// opening, and the Delete flag yields null. A null result returns before anything is read.
		/// </summary>
		public static Opening Read( ApexFormat io, short ioFlags, EmptyOpening openingObject )
		{
			Opening result = null;
			bool isNew = false;

			if (!Utils.HasBit(ioFlags, (int)UndoAction.Operation.Create))
			{
				if (openingObject != null)
					result = openingObject.opening;

				if (Utils.HasBit(ioFlags, (int)UndoAction.Operation.Delete))
					result = null;
			}
			else
			{
				if (io.wall != null)
				{
					result = new Opening(io.wall);
					isNew = true;
				}
			}

			if (result == null)
				return null;

            // The door flag is read and discarded, because the attached object already decides the
            // type.
            if (io.version >= 3 && openingObject != null)
            {
                io.ReadBool(null);
            }

			result.startDist = io.ReadFloat("startDist");
			result.endDist = io.ReadFloat("endDist");
			result.bottom = io.ReadFloat("bottom");
			result.top = io.ReadFloat("top");

            if (io.version >= 18)
            {
                // Read even without an object so the stream stays aligned.
                var lockMask = (EmptyOpening.LockMask)io.ReadInt("LockMask");
                if (openingObject != null)
                    openingObject.lockMask = lockMask;
            }

			// Newly created openings attach their object without recording undo.
			if (isNew && openingObject != null)
				result.AttachOpening(openingObject, false);

			CameraController.self.InformOpeningRefresh(result);
			result.wall.NeedUpdate();

            for (int i = 0; i < 2; i++)
            {
                io.ReadSkirting( result.arch[i] );
                io.ReadSkirting( result.sill[i] );
                io.ReadSkirting( result.apron[i] );
            }

            io.Read( ref result.materialRefs, false );

            // Area IDs stored for the file's area version are queued for assignment to the
            // opening.
            if( AREA_VERSIONS.CanLoadV1( io.version ) ) {
				OpeningSide.ReadIDS( io, out int[] leftAreaIDS, out int[] rightAreaIDS );
				MainSystem.areaGroups.RequestOpeningAssign(result, leftAreaIDS, rightAreaIDS);
			}

            // An update that is neither a create nor a delete, and that moved the opening to
            // another wall, moves it between the wall lists.
            if( !Utils.HasAnyBit( ioFlags, (int)(UndoAction.Operation.Create | UndoAction.Operation.Delete) ) && 
				io.wall != null && io.wall != result.wall ) {
                result.wall.RemoveOpening(result);
                io.wall.AddOpening( result );
            }

			// Plaster area IDs and plaster size exist from version 30 onwards. The size goes
			// through the clamping setter.
			if( io.CanLoad( 30 ) ) {
				OpeningSide.ReadIDS( io, out int[] leftAreaIDS, out int[] rightAreaIDS );
				MainSystem.areaGroups.RequestPlasterAssign( result, leftAreaIDS, rightAreaIDS );
				result.plasterSizeInMetre = io.ReadFloat( "plasterRatio" );
			}

			// Refreshes the scale widget only while it is shown.
			if( CameraController.self.scaleWidget.gameObject.activeSelf ) {
				CameraController.self.scaleWidget.UpdateWidget();
			}

			return result;
		}
	}
