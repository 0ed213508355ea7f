/*
 * Draws the tactical combat overlays: selection markers, attack-range contours, move-range cells,
 * the planned path, close-attack arrows, can-attack and can-see cells, spawn markers and fading
 * skill highlights. Combat and game events only set needUpdate; Update then calls UpdateDrawData,
 * which rebuilds the cached DrawCommand arrays for the focused unit and calls UpdateMesh.
 * UpdateMesh only sets dirty, and LateUpdate runs UpdateMeshImpl once, which filters the caches by
 * options and tutorial flags and bakes them into one mesh through CompileMesh. Every builder
 * places template geometry taken from the prefabs array, so LoadResources in Start must run before
 * any of them.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// The compiled overlay mesh is assigned to this object's own MeshFilter in UpdateMeshImpl, so both
/// components must exist.
/// </summary>
[ RequireComponent( typeof ( MeshRenderer ) ), RequireComponent( typeof ( MeshFilter ) ) ]
public class IgSceneUI : IgSingletonMonoBehaviour< IgSceneUI >
{
	/// <summary>
	/// Each value is also an index into prefabs, which is sized by the number of enum values.
	/// Values must stay dense from 0, and any id used in a DrawCommand needs a LoadMesh call, or
	/// CompileMesh reads a PrefabData with null arrays.
	/// </summary>
	enum MeshId
	{
		SelectAlly = 0,
		SelectEnemy,
		SelectEnemyBossDesperado,
		SelectEnemyBossMoro,
		SelectCell,
		PathLine,
		PathCorner1,
		PathCorner2,
		EnemyAttackRange_Line,				// InnerContour without corners
		EnemyAttackRange_CornerInner,		// InnerContour corner
		EnemyAttackRange_CornerOuter,		// OuterContour corner
		MoveRangeCell,
		CanAttackCell,
		EnemyCanSeeCell,
		CloseAttack,						// Plane
		AffectedBySkill,
		SpawnAssault,
		SpawnGrenade,
		SpawnMachineguner,
		SpawnScout,
		SpawnSniper,
		SpawnSuicide,
		SpawnUnits,
		SpawnUnitsSelect,
	};

	/// <summary>
	/// These colors are written into every vertex a DrawCommand produces, through meshColor. The
	/// ally or enemy attack-range color is chosen by the enemy flag passed to BuildAttackRange.
	/// </summary>
	public Color colorAllySelect			= new Color( 0.07f, 0.78f, 0.00f, 1.00f );
	public Color colorAllyAttackRange		= new Color( 0.87f, 0.09f, 0.00f, 0.50f );

	public Color colorEnemySelect			= new Color( 0.78f, 0.07f, 0.00f, 1.00f );
	public Color colorEnemyAttackRange		= new Color( 0.55f, 0.06f, 0.00f, 0.80f );
	public Color colorEnemyCanSee			= new Color( 0.55f, 0.06f, 0.00f, 0.80f );

	public Color colorPathAvailable			= new Color( 0.07f, 0.78f, 0.00f, 1.00f );
	public Color colorPathUnavailable		= new Color( 0.72f, 0.72f, 0.72f, 1.00f );

	/// <summary>
	/// Color32 converts to Color by dividing each byte by 255, so 0xFF becomes 1.0. The fist colors
	/// are chosen in the Update*Ranges methods by comparing the unit's side with the combat side.
	/// </summary>
	public Color colorAllyFists				= new Color32( 0xFF, 0xD2, 0x00, 0xFF );
	public Color colorEnemyFists			= new Color32( 0xC7, 0x12, 0x00, 0xFF );

	public Color colorAffectedBySkill		= new Color( 1.00f, 0.5f, 0.00f, 1.00f );
	public Color colorMoveRange				= new Color( 0.8f, 0.8f, 0.8f, 0.5f );

	public Color colorCanAttack				= new Color( 1.00f, 0.00f, 0.00f, 0.7f );

	public Color colorBossAttack 			= new Color( 1.00f, 0.00f, 0.00f, 0.7f );

	/// <summary>
	/// Painted into the spawn prefabs once, in LoadResources, so changing it at runtime does not
	/// recolor prefabs that are already loaded.
	/// </summary>
	public Color colorEnemySpawnCell		= new Color( 0.00f, 0.00f, 1.00f, 0.7f );

	/// <summary>
	/// Each MeshObject clones this material, so every fading highlight gets its own alpha.
	/// </summary>
	public Material materialAffectedBySkill;

	/// <summary>
	/// The default curve fades alpha from 1 at 0 s to 0 at 3 s. The time of the last key becomes
	/// the MeshObject duration, after which the highlight is hidden.
	/// </summary>
	public AnimationCurve alphaAffectedBySkill = AnimationCurve.EaseInOut( 0f, 1f, 3f, 0f );

	/// <summary>
	/// Given in revolutions per minute. 20 rpm gives 20 * 360 / 60 = 120 degrees per second, and
	/// the sign sets the spin direction.
	/// </summary>
	public float enemySelectorRPM = 20f;

	/// <summary>
	/// When true, every contour piece is placed at the greatest cell height found along the contour
	/// instead of at its own cell's height.
	/// </summary>
	public bool sameHeightForContour = true;

	/// <summary>
	/// Holds the enemy/ally pairs already reported as seeing each other. It is cleared at turn
	/// start, so each pair can raise the notice once per turn.
	/// </summary>
	readonly HashSet< EnemySeenAlly > enemiesThatSeenAlly = new HashSet< EnemySeenAlly >();

	/// <summary>
	/// Places one template mesh: which template to use, the cell id (used to trim the path as the
	/// unit walks), the vertex color, the world position and the yaw in degrees around Y.
	/// </summary>
	class DrawCommand
	{
		public MeshId meshId;
		public int    coordId;
		public Color  meshColor;
		public Vector3 position;
		public float   yaw;

		public DrawCommand( MeshId meshId, int coordId, Color meshColor, Vector3 position, float yaw )
		{
			this.meshId    = meshId;
			this.coordId   = coordId;
			this.meshColor = meshColor;
			this.position  = position;
			this.yaw       = yaw;
		}
	}

	public class EnemySpawnInfo
	{
		public int coordId;
		/// <summary>
		/// A null class selects the generic SpawnUnits marker.
		/// </summary>
		public IgUnit.Class? clas;
	}

	/// <summary>
	/// A standalone renderer with its own mesh and cloned material whose alpha follows a curve.
	/// Instances are pooled in affectedBySkill and reused once Hide has released their mesh.
	/// </summary>
	class MeshObject
	{
		public GameObject     obj;
		public Mesh           mesh;
		public float          time;
		public float          duration;
		public AnimationCurve alphaAnimation;

		public bool isActive
		{
			// A hidden object has no mesh, because Hide destroys it, so "inactive" means the
			// object is free for reuse.
			get { return mesh != null; }
		}

		/// <summary>
		/// A null mesh just hides the object. An earlier mesh is destroyed before it is replaced.
		/// The GameObject, renderer and cloned material are created only the first time and are
		/// kept afterwards.
		/// </summary>
		public void Create( string name, Mesh newMesh, Material material, Transform transform )
		{
			if( newMesh == null )
			{
				Hide();
				return;
			}

			if( mesh != null )
				UnityEngine.Object.Destroy( mesh );

			mesh = newMesh;

			if( obj == null )
			{
				obj = new GameObject();
				obj.name = name;
				obj.transform.parent = transform;

				var meshRenderer = obj.AddComponent< MeshRenderer >();
				meshRenderer.castShadows    = false;
				meshRenderer.receiveShadows = false;
				meshRenderer.sharedMaterial = new Material( material );
				// Starts fully transparent; the first UpdateTime sets the real alpha from the
				// curve.
				meshRenderer.sharedMaterial.color = new Color( 0.5f, 0.5f, 0.5f, 0f );

				obj.AddComponent< MeshFilter >();
			}

			var filter = obj.GetComponent< MeshFilter >();
			filter.sharedMesh = mesh;
			Util.SetActiveSafe( obj, true );
		}

		/// <summary>
		/// Keeps the GameObject and material for reuse but releases the mesh, with a deferred
		/// destroy. Clearing the filter first leaves no dangling reference.
		/// </summary>
		public void Hide()
		{
			if( obj != null )
			{
				Util.SetActiveSafe( obj, false );
				obj.GetComponent< MeshFilter >().sharedMesh = null;
			}

			IgUtils.SafeDestroy( ref mesh );
		}

		/// <summary>
		/// Full teardown with immediate destroys, including the cloned material. It is used from
		/// OnDestroy, where deferred destruction may not run.
		/// </summary>
		public void Destroy()
		{
			if( obj != null )
				obj.GetComponent< MeshFilter >().sharedMesh = null;

			IgUtils.SafeDestroyImmediate( ref mesh );

			if( obj != null && obj.renderer != null && obj.renderer.sharedMaterial != null )
			{
				UnityEngine.Object.DestroyImmediate( obj.renderer.sharedMaterial );
				obj.renderer.sharedMaterial = null;
			}

			IgUtils.SafeDestroyImmediate( ref obj );
			alphaAnimation = null;
		}

		/// <summary>
		/// Duration is the time of the curve's last key. A curve without keys gives duration 0, so
		/// the next UpdateTime pushes time above 0 and hides the object at once.
		/// </summary>
		public void StartAlphaAnimation( AnimationCurve alpha )
		{
			alphaAnimation = alpha;

			int keysCount = alphaAnimation.keys.Length;
			duration = keysCount > 0 ? alphaAnimation.keys[ keysCount - 1 ].time : 0f;
			time = 0f;
		}

		/// <summary>
		/// Once time has passed duration the method returns at the top, so Hide runs exactly once.
		/// Example: duration 3 and dt 0.02; the step from 2.99 to 3.01 hides the object, and later
		/// calls return early.
		/// </summary>
		public void UpdateTime()
		{
			if( time > duration )
				return;

			time += Time.deltaTime;

			if( time <= duration )
			{
				if( mesh == null || obj == null || alphaAnimation == null )
					return;

				float alpha = alphaAnimation.Evaluate( time );
				obj.renderer.sharedMaterial.color = new Color( 0.5f, 0.5f, 0.5f, alpha );
			}
			else
			{
				Hide();
			}
		}
	}

	/// <summary>
	/// Stores the last collection passed to SetEnemySpawnCells; it is reset to null when that
	/// collection is null or empty.
	/// </summary>
	[HideInInspector]
	public ICollection< EnemySpawnInfo > enemiesSpawnInfo = null;

	/// <summary>
	/// Pool of skill highlights. Inactive entries are reused before new ones are added.
	/// </summary>
	readonly List< MeshObject > affectedBySkill = new List< MeshObject >();

	/// <summary>
	/// Units walking right now. While the active ally or the focused unit is in here, its markers
	/// and ranges are hidden without clearing the caches.
	/// </summary>
	List< IgUnit > movingUnits = new List< IgUnit >();

	/// <summary>
	/// Chooses whose ranges are built: ally ranges when it equals the active ally, enemy ranges
	/// when it equals the target enemy.
	/// </summary>
	IgUnit   unitInFocus;
	/// <summary>
	/// Snapshots of ModTag() taken in UpdateDrawData. Update compares them with the units' current
	/// tags and requests a rebuild when they differ.
	/// </summary>
	IgModTag allyTag;
	IgModTag enemyTag;

	/// <summary>
	/// Stores the previous detection result, so the notice and enemy turning happen only when it
	/// goes from false to true.
	/// </summary>
	bool enemyCanSeeAlly;

	/// <summary>
	/// Cached command sets, one per overlay category. Null means nothing to draw. UpdateDrawData
	/// rebuilds them, and UpdateMeshImpl picks which ones reach the mesh.
	/// </summary>
	DrawCommand allySelect;
	DrawCommand[] attackRange;
	DrawCommand[] moveRange;
	DrawCommand[] allyPath;
	DrawCommand[] closeAttack;
	DrawCommand[] canAttackCells;
	DrawCommand[] enemyCanSeeCells;

	/// <summary>
	/// Owned by this component; it is destroyed before every replacement.
	/// </summary>
	Mesh compiledMesh;

	/// <summary>
	/// Points at one of the loaded template instances in prefabs, not at a copy.
	/// CreateEnemySelector switches which one is active.
	/// </summary>
	GameObject enemySelectorObject;
	GameObject enemySpawnsObjects;

	/// <summary>
	/// Current selector yaw in degrees, and the extra height applied to the second named unit id in
	/// CreateEnemySelector.
	/// </summary>
	float enemySelectorAngle;
	float enemySelectorOffset;

	public GameObject bossAttackTargetPrefab;
	public GameObject[] bossAttackTargetObjects { get; private set; }
	public GameObject[] spawnTargets { get; private set; }

	/// <summary>
	/// LoadResources runs first so that prefabs exists before any subscribed handler asks for a
	/// rebuild.
	/// </summary>
	void Start()
	{
		LoadResources();

		IgSingletonMonoBehaviour< IgCombat >.i.ChangeActiveAllyEvent   += OnChangeActiveAlly;
		IgSingletonMonoBehaviour< IgCombat >.i.ChangeTargetEnemyEvent  += OnChangeTargetEnemy;
		IgSingletonMonoBehaviour< IgCombat >.i.ChangeUnitPointsEvent   += OnChangeUnitPoints;

		IgSingletonMonoBehaviour< BrideRia   >.i.TurnNextEvent   += OnNextTurn;
		IgSingletonMonoBehaviour< BrideRia   >.i.TurnStartEvent  += OnStartTurn;
		IgSingletonMonoBehaviour< BrideRia   >.i.ChangeWorldEvent        += OnChangeWorld;
		IgSingletonMonoBehaviour< BrideRia   >.i.OneOfUnitsChangeEvent   += OnOneOfUnitsChange;
		IgTutorialHacks.OnChangeBlock += UpdateMesh;
		IgSingletonClassic<BrideRiaOptions>.i.OnChangeOptions += UpdateMesh;
	}

	/// <summary>
	/// Pooled highlight meshes and materials are destroyed immediately here; the base class
	/// finishes its own teardown afterwards.
	/// </summary>
	public override void OnDestroy()
	{
		IgTutorialHacks.OnChangeBlock -= UpdateMesh;
		IgSingletonClassic<BrideRiaOptions>.i.OnChangeOptions -= UpdateMesh;
		
		foreach( var obj in affectedBySkill )
			obj.Destroy();

		affectedBySkill.Clear();
		
		base.OnDestroy();
	}

	/// <summary>
	/// Geometry copied once from a template's MeshFilter and reused by CompileMesh for every
	/// command. The arrays stay null when the object, filter or mesh is missing.
	/// </summary>
	struct PrefabData
	{
		public GameObject prefab;
		public Vector3[]  vertices;
		public Vector2[]  uvs;
		public int[]      indices;

		public void Set( GameObject obj )
		{
			prefab = obj;

			if( prefab == null )
				return;

			var filter = prefab.GetComponent< MeshFilter >();
			if( filter == null )
				return;

			// MeshFilter.mesh gives the filter its own mesh instance. Vertex colors that
			// ChangeMeshColor writes later go onto that instance and are not copied into these
			// arrays.
			var mesh = filter.mesh;
			if( mesh == null )
				return;

			vertices = mesh.vertices;
			uvs      = mesh.uv;
			indices  = mesh.triangles;
		}
	}

	/// <summary>
	/// The template is instantiated under the enum name and deactivated so that it never renders by
	/// itself. The same instance also serves as the enemy selector or as a spawn template.
	/// </summary>
	void LoadMesh( MeshId id, string prefabPath )
	{
		var obj = IgUtils.InstantiatePrefab( prefabPath, id.ToString() );
		Util.SetActiveRecursivelySafe( obj, false );

		prefabs[ ( int ) id ].Set( obj );
	}

	/// <summary>
	/// Fills every vertex color with one color on each child mesh, including inactive children.
	/// This affects only objects that render the templates directly, not the compiled overlay,
	/// which takes its colors from the commands.
	/// </summary>
	void ChangeMeshColor( GameObject obj, Color color )
	{
		var filters = obj.GetComponentsInChildren< MeshFilter >( true );
		if( filters == null || filters.Length == 0 )
			return;

		for( int i = 0; i < filters.Length; i++ )
		{
			var mesh = filters[ i ].mesh;
			if( mesh == null )
				continue;

			var vertexColors = new Color[ mesh.vertexCount ];
			for( int j = 0; j < vertexColors.Length; j++ )
				vertexColors[ j ] = color;

			mesh.colors = vertexColors;
		}
	}

	void LoadResources()
	{
		// Sized by the enum count, so every MeshId indexes a slot even when no LoadMesh call fills
		// it.
		prefabs = new PrefabData[ Enum.GetValues( typeof( MeshId ) ).Length ];

		LoadMesh( MeshId.SelectAlly,                         "Prefabs/Path/SelectCharPlane" );
			
		// Loads the same path as SelectAlly into a separate instance, so recoloring it for enemies
		// leaves the ally marker untouched.
		LoadMesh( MeshId.SelectEnemy,                        "Prefabs/Path/SelectCharPlane" );
		ChangeMeshColor( prefabs[ (int) MeshId.SelectEnemy ].prefab, colorEnemySelect );

		LoadMesh( MeshId.SelectCell,                         "Prefabs/Path/SelectGridPlane" );
		LoadMesh( MeshId.PathLine,                           "Prefabs/Path/TrackPlane" );
		LoadMesh( MeshId.PathCorner1,                        "Prefabs/Path/TrackCornerPlane" );
		LoadMesh( MeshId.PathCorner2,                        "Prefabs/Path/TrackCorner2Plane" );
		LoadMesh( MeshId.EnemyAttackRange_Line,              "Prefabs/Path/ZoneEnemySidePlane" );
		LoadMesh( MeshId.EnemyAttackRange_CornerInner,       "Prefabs/Path/ZoneEnemyCornerPlane" );
		LoadMesh( MeshId.EnemyAttackRange_CornerOuter,       "Prefabs/Path/ZoneEnemyCorner2Plane" );
		LoadMesh( MeshId.MoveRangeCell,                      "Prefabs/Path/NavPointsPlane" );
		LoadMesh( MeshId.CanAttackCell,                      "Prefabs/Path/NavPointsAttacPlane" );
		LoadMesh( MeshId.EnemyCanSeeCell,                    "Prefabs/Path/NavPointsSensorPlane" );
		LoadMesh( MeshId.CloseAttack,                        "Prefabs/Path/SpecAttackPlane" );
		LoadMesh( MeshId.AffectedBySkill,                    "Prefabs/Path/AffectedBySkill" );

		LoadMesh( MeshId.SelectEnemyBossDesperado,          "Prefabs/FX/OBJ_Marker_Desperado" );
		
		LoadMesh( MeshId.SelectEnemyBossMoro,               "Prefabs/FX/OBJ_Marker_Morro" );

		LoadMesh( MeshId.SpawnUnitsSelect,           "Prefabs/FX/OBJ_Spawn_Target" );
		LoadMesh( MeshId.SpawnAssault,                       "Prefabs/Path/SpawnAssault" );
		LoadMesh( MeshId.SpawnGrenade,                       "Prefabs/Path/SpawnGrenade" );
		LoadMesh( MeshId.SpawnMachineguner,                  "Prefabs/Path/SpawnMachineguner" );
		LoadMesh( MeshId.SpawnScout,                         "Prefabs/Path/SpawnScout" );
		LoadMesh( MeshId.SpawnSniper,                        "Prefabs/Path/SpawnSniper" );
		LoadMesh( MeshId.SpawnSuicide,                       "Prefabs/Path/SpawnSuicide" );
		LoadMesh( MeshId.SpawnUnits,           "Prefabs/Path/SpawnUnits" );

		// Every spawn template gets the same uniform spawn-cell color.
		ChangeMeshColor( prefabs[ (int) MeshId.SpawnAssault         ].prefab, colorEnemySpawnCell );
		ChangeMeshColor( prefabs[ (int) MeshId.SpawnGrenade         ].prefab, colorEnemySpawnCell );
		ChangeMeshColor( prefabs[ (int) MeshId.SpawnMachineguner    ].prefab, colorEnemySpawnCell );
		ChangeMeshColor( prefabs[ (int) MeshId.SpawnScout           ].prefab, colorEnemySpawnCell );
		ChangeMeshColor( prefabs[ (int) MeshId.SpawnSniper          ].prefab, colorEnemySpawnCell );
		ChangeMeshColor( prefabs[ (int) MeshId.SpawnSuicide         ].prefab, colorEnemySpawnCell );
		ChangeMeshColor( prefabs[ (int) MeshId.SpawnUnits ].prefab, colorEnemySpawnCell );

	}

	/// <summary>
	/// Appends one command to the caller's array variable. The overload without an angle uses yaw
	/// 0.
	/// </summary>
	void AddCommand( ref DrawCommand[] commands, MeshId meshId, int coordId, Color color, Vector3 position, float angle )
	{
		var temp = commands;
		IgUtils.ArrayAppend( ref temp, new DrawCommand( meshId, coordId, color, position, angle ) );
		commands = temp;
	}

	void AddCommand( ref DrawCommand[] commands, MeshId meshId, int coordId, Color color, Vector3 position )
	{
		AddCommand( ref commands, meshId, coordId, color, position, 0f );
	}

	/// <summary>
	/// Always produces a non-null array, empty when the skill or its owner is missing, or when the
	/// owner is a maxi boss with a single-target zone. A custom zone maps each cell to a visibility
	/// node; other zones come from BuildAttackZone over the skill range. The node set is then
	/// outlined by BuildContour.
	/// </summary>
	void BuildAttackRange( IgCoord center, IgSkill skill, bool enemy, out DrawCommand[] commands )
	{
		commands = new DrawCommand[ 0 ];
		if( skill == null || skill.owner == null || ( skill.owner.isMaxiBoss && skill.raw.zone == IgSkill.Zone.Single) )
			return;

		MeshId contourLine		= MeshId.EnemyAttackRange_Line;
		MeshId contourCornerIn	= MeshId.EnemyAttackRange_CornerInner;
		MeshId contourCornerOut	= MeshId.EnemyAttackRange_CornerOuter;

		Color color = enemy ? colorEnemyAttackRange : colorAllyAttackRange;

		var game = IgSingletonMonoBehaviour< BrideRia >.i;

		IgIntSet nodes = null;
		if( skill.zone == IgSkill.Zone.Custom )
		{
			var skillCustomZone = skill.owner.GetSkillCustomZone( skill );
			if( skillCustomZone != null )
			{
				nodes = new IgIntSet();
				foreach( var coord in skillCustomZone.cells )
					nodes.Add( game.visibility.FindNodeIndexAt( coord ) );
			}
		}
		else
		{
			nodes = game.BuildAttackZone( center, skill.range );
		}

		if( nodes != null )
			BuildContour( game.visibility, nodes, color, contourLine, contourCornerIn, contourCornerOut, ref commands );
	}
	
	/// <summary>
	/// Returns null when nothing is reachable within steps. The filter passed to the search
	/// excludes the start node and otherwise uses the graph's lock delegate. The start node is also
	/// skipped in the loop, so the unit's own cell is never marked.
	/// </summary>
	DrawCommand[] BuildMoveRange( IgCoord center, int steps )
	{
		var graph = IgSingletonMonoBehaviour< BrideRia >.instance.graph;
		var startIndex = graph.FindNodeIndexAt( center );

		var nodes = graph.FindReachableNodes( center, steps, id => id != startIndex && graph.GetNodeLockDelegate()( id ) );
		if( nodes.Count == 0 )
			return null;

		var commands = new DrawCommand[ 0 ];
		foreach( int id in nodes )
		{
			if( id == startIndex )
				continue;

			var node = graph[ id ];
			AddCommand( ref commands, MeshId.MoveRangeCell, node.coord.id, colorMoveRange, node.position );
		}

		return commands;
	}
	
	/// <summary>
	/// Leaves the array null when no cell qualifies, and otherwise puts one CanAttackCell marker on
	/// each node returned by the game.
	/// </summary>
	void BuildCanAttackCells( IgUnit unit, out DrawCommand[] commands )
	{
		commands = null;

		var canAttackNodes = IgSingletonMonoBehaviour< BrideRia >.i.BuildCanAttackCells( unit );
		if( canAttackNodes.Count == 0 )
			return;

		commands = new DrawCommand[ 0 ];

		var graph = IgSingletonMonoBehaviour< BrideRia >.instance.graph;
		foreach( int id in canAttackNodes )
		{
			var node = graph[ id ];
			AddCommand( ref commands, MeshId.CanAttackCell, node.coord.id, colorCanAttack, node.position );
		}
	}
	
	/// <summary>
	/// Same shape as BuildCanAttackCells, but returns null or one EnemyCanSeeCell marker per
	/// visible node.
	/// </summary>
	DrawCommand[] BuildCanSeeCells( IgUnit unit )
	{
		var canSeeNodes = IgSingletonMonoBehaviour< BrideRia >.i.BuildCanSeeCells( unit );
		if( canSeeNodes.Count == 0 )
			return null;

		var commands = new DrawCommand[ 0 ];

		var graph = IgSingletonMonoBehaviour< BrideRia >.instance.graph;
		foreach( int id in canSeeNodes )
		{
			var node = graph[ id ];
			AddCommand( ref commands, MeshId.EnemyCanSeeCell, node.coord.id, colorEnemyCanSee, node.position );
		}
		
		return commands;
	}

	/// <summary>
	/// Turns a node set into outline pieces. Node ids become coords (skipping -1), IgContour
	/// produces side, inner-corner and outer-corner elements, and each element becomes one command
	/// whose yaw is the side value times 90.
	/// </summary>
	void BuildContour( IgGraph graph,
	                   IgIntSet nodes,
	                   Color color,
					   MeshId lineId,
					   MeshId innerCornerId,
					   MeshId outerCornerId,
					   ref DrawCommand[] commands )
	{
		var grid = IgSingletonMonoBehaviour< BrideRia >.instance.grid;

		// Sized for every node, then shrunk to the number of valid ids actually written.
		var coords = new IgCoord[ nodes.Count ];
		int countCoords = 0;
		foreach( int id in nodes )
		{
			if( id == -1 )
				continue;

			coords[ countCoords++ ] = graph[ id ].coord;
		}

		Array.Resize( ref coords, countCoords );
		var contour = IgContour.BuildContourElements( coords );

		float maxHeight = 0f;
		bool maxHeightValid = false;

		if( sameHeightForContour )
		{
			foreach( var contourElem in contour )
			{
				var cellId = contourElem.begin.cell.id;

				var gridCell = grid.FindCellIndexById( cellId );
				if( gridCell < 0 )
					continue;

				// The first found height seeds the maximum, so a contour made only of negative
				// heights is not lifted to 0.
				if( !maxHeightValid )
				{
					maxHeightValid = true;
					maxHeight = grid[ gridCell ].height;
				}
				
				IgMath.UpdateMax( ref maxHeight, grid[ gridCell ].height );
			}
		}

		foreach( var contourElem in contour )
		{
			var cellId   = contourElem.begin.cell.id;
			var position = contourElem.corner;

			// Example with sameHeightForContour: contour cells of height 0.5, 1.2 and 0.8 all
			// place their pieces at 1.2. When no cell was found in the grid, each piece falls back
			// to its own cell height, or 0 when its cell is missing.
			position.y = maxHeight;

			if( !maxHeightValid )
			{
				var gridCell = grid.FindCellIndexById( cellId );
				position.y = gridCell != -1 ? grid[ gridCell ].height : 0f;
			}

			switch( contourElem.element )
			{
				// An inner corner is turned by the side to the left of the element's side, while
				// sides and outer corners use the side itself. A side value of 2, for example,
				// gives yaw 180.
				case IgContour.ContourElement.Element.Side:			AddCommand( ref commands, lineId,          cellId, color, position, (int) contourElem.begin.side.side * 90 );		break;
				case IgContour.ContourElement.Element.InnerCorner:	AddCommand( ref commands, innerCornerId,   cellId, color, position, (int) contourElem.begin.side.left.side * 90 );	break;
				case IgContour.ContourElement.Element.OuterCorner:	AddCommand( ref commands, outerCornerId,   cellId, color, position, (int) contourElem.begin.side.side * 90 );			break;
			}
		}
	}

	/// <summary>
	/// skill must be non-null; callers check secondaryA first. Each cell returned by
	/// CloseAttackCells gets an arrow at the cell center, turned by the direction from center to
	/// that cell. Cells missing from the grid are skipped.
	/// </summary>
	DrawCommand[] BuildCloseAttack( IgCoord center, Color col, IgSkill skill )
	{
		var commands = new DrawCommand[ 0 ];

		var sg    = IgSingletonMonoBehaviour< BrideRia >.instance.grid;
		var cells = IgSingletonMonoBehaviour< IgCombat >.i.CloseAttackCells( center, skill.targetIgnoreSmoke, skill.zone == IgSkill.Zone.Custom_Single ); //get the neighbour cells
		foreach( var coord in cells )
		{
			var index = sg.FindCellIndexById( coord.id );
			if( index == -1 )
				continue;
			AddCommand( ref commands, MeshId.CloseAttack, coord.id, col, sg.CalcCellCenterByIndex( index ), center.DirectionAngle( coord ) );
		}

		return commands;
	}

	/// <summary>
	/// Returns false when the two graph nodes are not neighbours; side is then whatever
	/// NeighbourSide writes.
	/// </summary>
	bool GetPathConnectionType( int m, int n, out IgSide side )
	{
		var graph = IgSingletonMonoBehaviour< BrideRia >.instance.graph;
		return IgCoord.NeighbourSide( graph[ m ].coord, graph[ n ].coord, out side );
	}

	/// <summary>
	/// The same side in and out gives a straight piece, one angle per side. A turn uses PathCorner2
	/// for North to West, East to North, South to East and West to South, and PathCorner1
	/// otherwise. Example: in East and out South gives PathCorner1 at 0 degrees. Any other sideIn
	/// value leaves angle 0.
	/// </summary>
	void SelectPathMeshIdAndAngle( IgSide sideIn, IgSide sideOut, out MeshId id, out float angle )
	{
		angle = 0;
		if( sideIn == sideOut )
		{
			id = MeshId.PathLine;
			switch( sideIn )
			{
				case IgSide.North:	angle = 180;	break;
				case IgSide.East:	angle = 270;	break;
				case IgSide.South:	angle = 0;		break;
				case IgSide.West:	angle = 90;		break;
			}
		}
		else
		{
			id = MeshId.PathCorner1;
			switch( sideIn )
			{
				case IgSide.North:
					if( sideOut == IgSide.West )
					{
						id = MeshId.PathCorner2;
						angle = 0;
					}
					else
					{
						id = MeshId.PathCorner1;
						angle = -90;
					}
					break;

				case IgSide.East:
					if( sideOut == IgSide.North )
					{
						id = MeshId.PathCorner2;
						angle = 90;
					}
					else
					{
						id = MeshId.PathCorner1;
						angle = 0;
					}
					break;

				case IgSide.South:
					if( sideOut == IgSide.East )
					{
						id = MeshId.PathCorner2;
						angle = 180;
					}
					else
					{
						id = MeshId.PathCorner1;
						angle = 90;
					}
					break;

				case IgSide.West:
					if( sideOut == IgSide.South )
					{
						id = MeshId.PathCorner2;
						angle = -90;
					}
					else
					{
						id = MeshId.PathCorner1;
						angle = 180;
					}
					break;
			}
		}
	}

	/// <summary>
	/// Starts at index 1, so the unit's own cell gets no piece. The last node, and the node at
	/// stepsAvailable, get a SelectCell marker; other nodes get a piece chosen from their incoming
	/// and outgoing sides, and nodes beyond stepsAvailable are grey. Example: length 6 with 3 steps
	/// gives green segments at 1 and 2, a green marker at 3, a grey segment at 4 and a grey marker
	/// at 5.
	/// </summary>
	DrawCommand[] BuildPath( IgCombat.PathDetails pathDetails )
	{
		var commands = new DrawCommand[ 0 ];
		var graph = IgSingletonMonoBehaviour< BrideRia >.instance.graph;

		var path = pathDetails.path;

		for( int i = 1; i < path.Length; i++ )
		{
			var id       = MeshId.PathLine;
			var color    = colorPathAvailable;
			var position = graph[ path[ i ] ].position;

			var yaw = 0f;
			IgSide sideIn, sideOut;
			var node = graph[ path[ i ] ];
			int cellid = node.coord.id;


			if( i == 0 )
			{
				if( GetPathConnectionType( path[ i ], path[ i + 1 ], out sideIn ) )
					SelectPathMeshIdAndAngle( sideIn, sideIn, out id, out yaw );
			}
			else
				if( i == path.Length - 1 || i == pathDetails.stepsAvailable )
				{
					id = MeshId.SelectCell;
				}
				else
					if( GetPathConnectionType( path[ i - 1 ], path[ i ], out sideIn ) &&
						GetPathConnectionType( path[ i ], path[ i + 1 ], out sideOut ) )
					{
						SelectPathMeshIdAndAngle( sideIn, sideOut, out id, out yaw );
					}

			if( i > pathDetails.stepsAvailable )
				color = colorPathUnavailable;
			
			AddCommand( ref commands, id, cellid, color, position, yaw );
		}

		return commands;
	}

	/// <summary>
	/// UpdateMesh only sets this flag, so any number of requests in a frame lead to one compile in
	/// LateUpdate, after Update has refreshed the draw data.
	/// </summary>
	bool dirty;

	public void UpdateMesh()
	{
		dirty = true;
	}

	public void LateUpdate()
	{
		if( dirty )
		{
			UpdateMeshImpl();
			dirty = false;
		}
	}

	/// <summary>
	/// Returns before LoadResources has run. Every show flag defaults to true, and options are read
	/// unless the tutorial says to ignore them. The attack and move range options are chosen by
	/// whether the focused unit is the active ally. Cached commands are drawn only while the player
	/// controls the current side.
	/// </summary>
	void UpdateMeshImpl()
	{
		if( prefabs == null || prefabs.Length == 0 )
			return;

		bool showInfographics			= true;
		
		bool showAttackRange			= true;
		bool showMoveRange				= true;
		bool showEnemyWhatICanSee		= true;
		bool showAllyCloseAttackRange	= true;
		bool showAllyCanAttackCells		= true;
		bool showUnitRanges				= true;

		if( !IgTutorialHacks.ignoreOptionsCellsInfo )
		{
			showInfographics				= IgSingletonClassic<BrideRiaOptions>.instance.showInfographics != 0;
			showEnemyWhatICanSee			= IgSingletonClassic<BrideRiaOptions>.instance.showEnemyVisibilityRadius;
			showAllyCloseAttackRange		= IgSingletonClassic<BrideRiaOptions>.instance.showAllyCloseAttack;
			showAllyCanAttackCells			= IgSingletonClassic<BrideRiaOptions>.instance.showAllyCanAttackCells;
			showUnitRanges					= IgSingletonClassic<BrideRiaOptions>.instance.showInfographics != 0;

			if( unitInFocus == IgSingletonMonoBehaviour< IgCombat >.i.activeAlly )
			{
				showAttackRange = IgSingletonClassic<BrideRiaOptions>.instance.showAllyAttackRange;
				showMoveRange   = IgSingletonClassic<BrideRiaOptions>.instance.showAllyWalkRadius;
			}
			else
			{
				showAttackRange = IgSingletonClassic<BrideRiaOptions>.instance.showEnemyAttackRange;
				showMoveRange   = IgSingletonClassic<BrideRiaOptions>.instance.showEnemyWalkRadius;
			}
		}

		bool enemyTargetFocus = false;

		var drawCommands = new List< DrawCommand >();
		if( IgSingletonMonoBehaviour< IgCombat >.i.IsControledByPlayer( IgSingletonMonoBehaviour< IgCombat >.i.side ) && showInfographics )
		{
			// Hides the ally marker, close-attack arrows and can-attack cells while the active
			// ally is walking.
			bool drawAllySelect		= !movingUnits.Contains( IgSingletonMonoBehaviour< IgCombat >.i.activeAlly );

			if( !IgTutorialHacks.blockCellsInfo )
			{
				if( allySelect != null && drawAllySelect )
					drawCommands.Add( allySelect );

				// Ranges stay hidden while the focused unit is moving; their caches are kept for
				// when it stops.
				if( unitInFocus == null || !movingUnits.Contains( unitInFocus ) )
				{
					if( !IgTutorialHacks.blockAttackRange )
						if( attackRange != null && showAttackRange )
							drawCommands.AddRange( attackRange );

					if( moveRange != null && showMoveRange )
						drawCommands.AddRange( moveRange );

					if( enemyCanSeeCells != null && showEnemyWhatICanSee )
						drawCommands.AddRange( enemyCanSeeCells );
				}
			}

			bool drawCloseAttack = closeAttack != null && drawAllySelect && !IgTutorialHacks.blockCloseAttackInfo && showAllyCloseAttackRange;
			if( drawCloseAttack )
				drawCommands.AddRange( closeAttack );

			if( allyPath != null && !IgTutorialHacks.blockAllyPathInfo )
				drawCommands.AddRange( allyPath );

			if( !IgTutorialHacks.blockCellsInfo )
				if( canAttackCells != null && drawAllySelect && showAllyCanAttackCells)
					drawCommands.AddRange( canAttackCells );

			if( !IgTutorialHacks.blockEnemySelector )
			{
				var target = IgSingletonMonoBehaviour<IgCombat>.i.targetEnemy;
				enemyTargetFocus = target != null && target.alive;
				// The selector is re-resolved on every rebuild, so a change of target switches
				// between the normal and the special markers.
				if( enemyTargetFocus )
				{
					CreateEnemySelector( target );

					if( enemySelectorObject != null )
						enemySelectorObject.transform.position = target.position + new Vector3( 0, enemySelectorOffset, 0 );
				}
			}
		}

		// When showUnitRanges is false, the spawn markers keep whatever renderable state they had.
		if( enemySpawnsObjects != null && showUnitRanges )
			IgUtilsExtensions.SetRenderableRecursively( enemySpawnsObjects, IgSingletonMonoBehaviour<IgCombat>.i.IsControledByPlayer( IgSingletonMonoBehaviour<IgCombat>.i.side ) );

		ShowBossAttackTargetObjects( !IgTutorialHacks.blockCellsInfo && showInfographics );

		// Rebuild mesh
		if( compiledMesh != null )
			Destroy( compiledMesh );

		compiledMesh = CompileMesh( drawCommands.ToArray() );

		var filter = GetComponent< MeshFilter >();
		if( filter )
			filter.sharedMesh = compiledMesh;

		// enemyTargetFocus stays false off the player's side or without a live target, which hides
		// the selector.
		if( enemySelectorObject != null )
			IgUtils.SetRenderableRecursively( enemySelectorObject, enemyTargetFocus );
	}

	/// <summary>
	/// Buffers are reused between compiles so that each rebuild does not allocate fresh lists.
	/// </summary>
	readonly List< Vector3 > compileMeshVertices = new List< Vector3 >();
	readonly List< Vector2 > compileMeshUVs      = new List< Vector2 >();
	readonly List< Color  > compileMeshColors    = new List< Color  >();
	readonly List< int    > compileMeshIndices   = new List< int    >();

	/// <summary>
	/// Null gives null, and an empty array gives an empty mesh. Each command's vertices pass
	/// through a matrix built from its position and yaw multiplied by the template's own
	/// localToWorldMatrix, so the template's offset, rotation and scale are baked in. Indices are
	/// shifted by the vertex count so far: with a first 4-vertex command, index 0 of the second
	/// command becomes 4.
	/// </summary>
	Mesh CompileMesh( DrawCommand[] commands )
	{
		if( commands == null )
			return null;

		compileMeshVertices.Clear();
		compileMeshUVs     .Clear();
		compileMeshColors  .Clear();
		compileMeshIndices .Clear();

		foreach( var cmd in commands )
		{
			var color    = cmd.meshColor;
			var prefData = prefabs[ ( int ) cmd.meshId ];

			var matrix = new Matrix4x4();
			matrix.SetTRS( cmd.position, Quaternion.Euler( 0f, cmd.yaw, 0f ), Vector3.one );
			matrix *= prefData.prefab.transform.localToWorldMatrix;
			
			int startIndex = compileMeshVertices.Count;
			for( int i = 0; i < prefData.vertices.Length; i++ )
			{
				compileMeshVertices.Add( matrix.MultiplyPoint( prefData.vertices[ i ] ) );
				compileMeshUVs.Add( prefData.uvs[ i ] );
				compileMeshColors.Add( color );
			}

			foreach( var idx in prefData.indices )
				compileMeshIndices.Add( startIndex + idx );
		}

		var mesh = new Mesh()
		{
			vertices  = compileMeshVertices.ToArray(),
			uv		  = compileMeshUVs  .ToArray(),
			colors	  = compileMeshColors.ToArray(),
			triangles = compileMeshIndices.ToArray(),
		};

		return mesh;
	}

	/// <summary>
	/// No-op for null. The attack range is built only when the unit's node visibility is not
	/// blocked; otherwise it stays null, as UpdateDrawData left it. Movement uses the unit's
	/// remaining availableSteps, and close-attack arrows appear only for a secondary skill of range
	/// 1.
	/// </summary>
	void UpdateAllyRanges( IgUnit unit )
	{
		if( unit == null )
			return;

		if( !IgSingletonMonoBehaviour<IgCombat>.instance.IsNodeVisibilityBlocked(unit.coord))
			BuildAttackRange( unit.coord, unit.parms.primary, false, out attackRange );

		moveRange = BuildMoveRange( unit.coord, unit.availableSteps );
		BuildCanAttackCells( unit, out canAttackCells );

		//fist
		if( unit.parms.secondaryA != null && unit.parms.secondaryA.range == 1 )
			closeAttack = BuildCloseAttack( unit.coord, unit.side == IgSingletonMonoBehaviour< IgCombat >.instance.side ? colorAllyFists : colorEnemyFists, unit.parms.secondaryA );
	}

	/// <summary>
	/// Unlike the ally case, movement is estimated from the full action points: integer division,
	/// so maxAp 10 and moveCost 3 give 3 steps. Can-see cells replace the can-attack cells here.
	/// </summary>
	void UpdateEnemyRanges( IgUnit unit )
	{
		if( unit == null )
			return;

		if( !IgSingletonMonoBehaviour<IgCombat>.instance.IsNodeVisibilityBlocked(unit.coord))
			BuildAttackRange( unit.coord, unit.parms.primary, true, out attackRange );

		int availableSteps = unit.maxAp / unit.moveCost;
		moveRange = BuildMoveRange( unit.coord, availableSteps );
		enemyCanSeeCells = BuildCanSeeCells( unit );

		//fist
		if( unit.parms.secondaryA != null && unit.parms.secondaryA.range == 1 )
			closeAttack = BuildCloseAttack( unit.coord,  unit.side == IgSingletonMonoBehaviour< IgCombat >.instance.side ? colorAllyFists : colorEnemyFists, unit.parms.secondaryA );
	}

	/// <summary>
	/// The previous spawn container is destroyed at once, and null or empty input leaves nothing.
	/// Each info whose cell is in the grid gets a class marker and a selection marker 0.05 above
	/// the cell center. spawnTargets is filled only with created selection markers, so skipped
	/// cells leave trailing null slots.
	/// </summary>
	public void SetEnemySpawnCells( ICollection< EnemySpawnInfo > esi )
	{
		enemiesSpawnInfo = esi;

		if( enemySpawnsObjects != null )
		{
			spawnTargets = null;
			DestroyImmediate( enemySpawnsObjects);
			enemySpawnsObjects = null;
		}

		if( esi == null || esi.Count == 0 )
		{
			enemiesSpawnInfo = null;
			spawnTargets = null;

			return;
		}

		enemySpawnsObjects = new GameObject( "Enemies Spawns" );
		enemySpawnsObjects.transform.position = Vector3.zero;
		var grid = IgSingletonMonoBehaviour< BrideRia >.instance.grid;

		spawnTargets = new GameObject[ esi.Count ];
		int tempCounter = 0;

		foreach( var info in esi )
		{
			int coordId = info.coordId;

			int cell = grid.FindCellIndexById( coordId );
			if( cell == -1 )
				continue;

			var   meshId = GetMeshIdForSpawnClass( info.clas );
			GameObject missionSpawnObj = Radical.AddChild( enemySpawnsObjects, prefabs[ ( int ) meshId ].prefab.transform );
			if( missionSpawnObj != null )
				missionSpawnObj.transform.position = grid.CalcCellCenterByIndex( cell ) + new Vector3( 0, 0.05f, 0 );

			MeshId selectSpawnMeshId = MeshId.SpawnUnitsSelect;
			GameObject spawnObj = Radical.AddChild( enemySpawnsObjects, prefabs[ ( int ) selectSpawnMeshId ].prefab.transform );
			if( spawnObj != null )
			{
				spawnObj.transform.position = grid.CalcCellCenterByIndex( cell ) + new Vector3( 0, 0.05f, 0 );
				spawnTargets[tempCounter] = spawnObj;
				++tempCounter;
			}

			// Called for every listed spawn cell whose grid cell exists, with a null second
			// argument.
			IgSingletonMonoBehaviour< BrideRia >.instance.BuryDeadBodyInCell( new IgCoord( info.coordId ), null );
		}

		UpdateMesh();
	}

	/// <summary>
	/// Null, and any class not listed here, map to the generic SpawnUnits marker.
	/// </summary>
	MeshId GetMeshIdForSpawnClass( IgUnit.Class? clas )
	{
		if( clas == null )
			return MeshId.SpawnUnits;

		switch( clas.Value )
		{
			case IgUnit.Class.Assault:		return MeshId.SpawnAssault;
			case IgUnit.Class.Sniper:		return MeshId.SpawnSniper;
			case IgUnit.Class.Grenade:		return MeshId.SpawnGrenade;
			case IgUnit.Class.Scout:		return MeshId.SpawnScout;
			case IgUnit.Class.Suicide:		return MeshId.SpawnSuicide;
			case IgUnit.Class.Machinegun:	return MeshId.SpawnMachineguner;

			default:						return MeshId.SpawnUnits;
		}
	}

	PrefabData[] prefabs;

	/// <summary>
	/// Added at most once. Only a mesh refresh is requested; the caches stay and are filtered out
	/// while the unit moves.
	/// </summary>
	public void OnStartMoving( IgUnit unit )
	{
		if( unit == null )
			return;

		if( !movingUnits.Contains( unit ) )
			movingUnits.Add( unit );

		UpdateMesh();
	}

	/// <summary>
	/// The draw data is rebuilt because the unit's position, and so its ranges, have changed.
	/// </summary>
	public void OnEndMoving( IgUnit unit )
	{
		if( unit == null || !movingUnits.Contains( unit ) )
			return;

		movingUnits.Remove( unit );
		NeedUpdateDrawData();
	}

	/// <summary>
	/// For a live player-controlled unit, checks detection at the entered node, with notice and
	/// enemy turning. The path is then trimmed to the commands after the one for this cell.
	/// Example: 5 commands with a match at index 1 leave commands 2 to 4. UpdateDrawData keeps this
	/// trimmed array while the unit is moving.
	/// </summary>
	public void OnPathNodeEnter( IgCoord nodeCoord, IgUnit unit )
	{
		if( unit != null && unit.alive && IgSingletonMonoBehaviour<IgCombat>.i.IsControledByPlayer( unit.side ) )
			UpdateCanAnyEnemySeeAlly( nodeCoord, true, true );

		if( allyPath == null )
			return;

		int index = Array.FindIndex( allyPath, node => node.coordId == nodeCoord.id );
		if( index < 0 )
			return;

		var oldPath = allyPath;
		allyPath = new DrawCommand[ allyPath.Length - index - 1 ];
		Array.Copy( oldPath, index + 1, allyPath, 0, allyPath.Length );
		UpdateMesh();
	}

	/// <summary>
	/// With isCoordid false the cells are graph node indexes; with it true they are coord ids
	/// looked up as nodes. Every piece is yawed toward the target enemy plus 90 degrees. The
	/// compiled mesh is handed to a pooled MeshObject, which owns it and fades it out.
	/// </summary>
	public void ShowAffectedBySkill( int[] _cells, IgGraph _graph, bool isCoordid = false )
	{
		if( _cells.Length == 0 )
			return;

		var drawCommands = new DrawCommand[ 0 ];

		var meshId = MeshId.AffectedBySkill;
		var color  = colorAffectedBySkill;

		float yaw = 0;
		if( IgSingletonMonoBehaviour<IgCombat>.i.activeAlly != null && IgSingletonMonoBehaviour<IgCombat>.i.targetEnemy != null )
			yaw = 90 + IgMath.DirectionToYaw( IgSingletonMonoBehaviour<IgCombat>.i.targetEnemy.position - IgSingletonMonoBehaviour<IgCombat>.i.activeAlly.position );

		foreach( var index in _cells )
		{
			if( !isCoordid )
				AddCommand( ref drawCommands, meshId, _graph[ index ].coord.id, color, _graph[ index ].position, yaw );
			else
				AddCommand( ref drawCommands, meshId, index, color, _graph[ _graph.FindNodeIndexAt( index ) ].position, yaw );
		}

		MeshObject obj = null;
		foreach( var meshObject in affectedBySkill )
			if( !meshObject.isActive )
			{
				obj = meshObject;
				break;
			}

		if( obj == null )
			affectedBySkill.Add( obj = new MeshObject() );

		obj.Create( "AffectedBySkill", CompileMesh( drawCommands ), materialAffectedBySkill, transform );
		obj.StartAlphaAnimation( alphaAffectedBySkill );

		UpdateMesh();
	}

	/// <summary>
	/// Does nothing while a level is being deserialized. It also ticks highlight fades, turns tag
	/// changes into a rebuild and spins the enemy selector.
	/// </summary>
	void Update()
	{
		if( LevelSerializer.IsDeserializing )
			return;
		
		foreach( var obj in affectedBySkill )
			obj.UpdateTime();

		var allyUnit  = IgSingletonMonoBehaviour< IgCombat >.i.activeAlly;
		var enemyUnit = IgSingletonMonoBehaviour< IgCombat >.i.targetEnemy;

		if( ( allyUnit != null && allyTag != allyUnit.ModTag() ) || ( enemyUnit != null && enemyTag != enemyUnit.ModTag() ) )
			needUpdate = true;

		if( needUpdate )
		{
			needUpdate = false;
			UpdateDrawData();
		}

		if( enemySelectorObject != null && enemyUnit != null && enemyUnit.alive )
		{
			// Example: at 20 rpm and a dt of 1/60, the selector turns by 2 degrees per frame.
			var deltaRpm = Mathf.Abs( Time.deltaTime * enemySelectorRPM * 360f /*deg*/ / 60f );
			// The selector spins freely while its target is the focused unit and a live ally
			// exists. Otherwise it keeps turning only to the next multiple of 90 and stops there:
			// from 100 it goes on to 180, and at 180 the ceiling gives 180 again, so it stays.
			if( enemyUnit == unitInFocus && allyUnit != null && allyUnit.alive )
			{
				enemySelectorAngle += deltaRpm;
			}
			else
			{
				float anglePerNextQuad = Mathf.Ceil( enemySelectorAngle / 90 ) * 90;
				if( Mathf.Abs( anglePerNextQuad - enemySelectorAngle ) < 0.1f || enemySelectorAngle + deltaRpm >= anglePerNextQuad )
				{
					enemySelectorAngle = anglePerNextQuad;
				}
				else
				{
					enemySelectorAngle += deltaRpm;
				}
			}

			enemySelectorAngle = IgMath.AngleNormalize( enemySelectorAngle );

			var angles = enemySelectorObject.transform.eulerAngles;
			// The step uses the absolute rpm, so a negative rpm only mirrors the displayed angle.
			angles.y = enemySelectorAngle * Mathf.Sign( enemySelectorRPM );
			enemySelectorObject.transform.eulerAngles = angles;
		}

	}

	bool needUpdate;

	/// <summary>
	/// The rebuild is deferred to the next Update, so repeated requests in a frame cost one
	/// rebuild.
	/// </summary>
	public void NeedUpdateDrawData()
	{
		needUpdate = true;
	}

	/// <summary>
	/// Clears every cache but keeps the old path in prevPath. On a side the player does not control
	/// it stops there, leaving all caches null. It then builds ally or enemy ranges for the focused
	/// unit and always adds the ally marker for a live active ally.
	/// </summary>
	void UpdateDrawData()
	{
		allySelect	  = null;
		attackRange	  = null;
		moveRange	  = null;
		closeAttack	  = null;
		canAttackCells = null;
		enemyCanSeeCells = null;

		var prevPath = allyPath;
		allyPath = null;

		if( !IgSingletonMonoBehaviour< IgCombat >.i.IsControledByPlayer( IgSingletonMonoBehaviour< IgCombat >.i.side ) )
			return;

		var unit1 = IgSingletonMonoBehaviour< IgCombat >.i.activeAlly;
		var unit2 = IgSingletonMonoBehaviour< IgCombat >.i.targetEnemy;
		allyTag  = unit1 != null ? unit1.ModTag() : IgModTag.zero;
		enemyTag = unit2 != null ? unit2.ModTag() : IgModTag.zero;

		bool valid1 = unit1 != null && unit1.alive;
		bool valid2 = unit2 != null && unit2.alive;

		if( unitInFocus == unit1 && valid1 )
		{
			UpdateAllyRanges( unitInFocus );

			var path = IgSingletonMonoBehaviour< IgCombatUI >.instance.activePath;
			if( path.IsValid() && path.path.Length > 1 )
			{
				// While this unit walks its own path, the trimmed previous array is kept, so the
				// path does not reappear from the start.
				if( path.unit != unit1 || !movingUnits.Contains( unit1 ) )
					allyPath = BuildPath( path );
				else
					allyPath = prevPath;
			}
			else
			{
				// Without a path, a single grey SelectCell marker goes on the active cell when the
				// ally can attack it.
				var primarySkill = unit1.CanAttackTargetCellSkill( IgSingletonMonoBehaviour< IgCombat >.i.activeCell );
				if( primarySkill != null )
				{
					var gridCell = IgSingletonMonoBehaviour< IgGrid >.i[ IgSingletonMonoBehaviour< IgCombat >.i.activeCell ];
					var graph = IgSingletonMonoBehaviour< BrideRia >.instance.graph;
					var index = graph.FindNodeIndexAt( gridCell.coord );
					if( index >= 0 )
					{
						allyPath = new DrawCommand[ 1 ];
						allyPath[ 0 ] = new DrawCommand(
							MeshId.SelectCell,
							gridCell.coord.id,
							colorPathUnavailable,
							graph[ index ].position,
							0 );
					}
				}
			}
		}
		else if( unitInFocus == unit2 && valid2 )
		{
			UpdateEnemyRanges( unitInFocus );
		}

		if( valid1 )
			allySelect = new DrawCommand(
				MeshId.SelectAlly,
				unit1.coord.id,
				colorAllySelect,
				unit1.position,
				0 );

		UpdateMesh();
	}

	/// <summary>
	/// Detection is re-evaluated for the new ally with no notice and no turning.
	/// </summary>
	void OnChangeActiveAlly()
	{
		needUpdate = true;
		UpdateCanAnyEnemySeeAlly();
	}

	void OnChangeTargetEnemy()
	{
		// The new target's selector starts from 0 degrees.
		enemySelectorAngle = 0;
		needUpdate = true;
	}

	/// <summary>
	/// Used as a HashSet key; struct default equality compares both unit references.
	/// </summary>
	struct EnemySeenAlly
	{
		public IgUnit enemy;
		public IgUnit ally;

		public EnemySeenAlly( IgUnit enemy, IgUnit ally )
		{
			this.enemy = enemy;
			this.ally  = ally;
		}
	}

	/// <summary>
	/// Returns true only if at least one pair was not yet recorded this turn, and it records every
	/// new pair.
	/// </summary>
	bool ProcessEnemiesSeeAlly( IgUnit ally, IgUnit[] enemies )
	{
		if( enemies == null )
			return false;

		bool found = false;
		foreach( var enemy in enemies )
		{
			var key = new EnemySeenAlly( enemy, ally );
			if( !enemiesThatSeenAlly.Contains( key ) )
			{
				found = true;
				enemiesThatSeenAlly.Add( key );
			}
		}

		return found;
	}

	/// <summary>
	/// The coord defaults to the ally's cell. Enemies seeing that cell are merged with the AI's
	/// list, and enemies with a follow-path, move or special-move task queued are dropped. Example:
	/// the same enemy seeing the ally at two nodes returns true at the first and false at the
	/// second, because the pair is already known.
	/// </summary>
	void UpdateCanAnyEnemySeeAlly( IgCoord? node = null, bool showNotice = false, bool rotateEnemies = false )
	{
		if( IgSingletonMonoBehaviour< IgCombat >.i.activeAlly == null || !IgSingletonMonoBehaviour< IgCombat >.i.activeAlly.alive )
			return;

		var coord = node.HasValue ? node.Value : IgSingletonMonoBehaviour< IgCombat >.i.activeAlly.coord;

		var ally = IgSingletonMonoBehaviour< IgCombat >.i.activeAlly;
		var enemies = IgSingletonMonoBehaviour< IgCombat >.i.GetEnemiesThatSeeTarget( coord, ally.side );
		var enemyUnits = IgSingletonMonoBehaviour<IgAi>.i.GetEnemiesThatSeeUnit(ally);

		if (enemyUnits != null)
			foreach (var unit in enemyUnits)
				IgUtils.ArrayAppendUnique(ref enemies, unit);
		IgUtils.ArrayRemoveIf(ref enemies, obj => obj.taskQueue != null && (obj.taskQueue.FindByType<IgAiTaskFollowPath>() != null || obj.taskQueue.FindByType<IgAiTaskMove>() != null || obj.taskQueue.FindByType<IgAiTaskSpecialMove>() != null));
		bool enemySeesAlly = this.ProcessEnemiesSeeAlly( ally, enemies );

		if( !enemyCanSeeAlly && enemySeesAlly && IgSingletonMonoBehaviour< IgCombat >.i.IsControledByPlayer( IgSingletonMonoBehaviour< IgCombat >.i.side ) )
		{
			if( showNotice )
				IgSingletonMonoBehaviour< IgCombatUI >.i.ShowUnitBalloon( ally, new IgLocString( IgLocTag.TLP_NOTICED ) );

			// Nice rotation!
			if( rotateEnemies && enemies != null )
				foreach( var enemy in enemies )
					enemy.FaceTarget( IgSingletonMonoBehaviour< IgGrid >.i.CalcCellCenter( coord ) );
		}

		// Stores whether new pairs appeared, not whether any enemy sees the ally, so a different
		// enemy can trigger the notice again later in the turn.
		enemyCanSeeAlly = enemySeesAlly;
	}

	void OnChangeWorld()
	{
		needUpdate = true;
		// The detection check runs only once the game state has reached COMBAT or beyond.
		if( IgSingletonMonoBehaviour< BrideRia >.i.gameState >= BrideRiaState.COMBAT )
			UpdateCanAnyEnemySeeAlly( null, true, true );
	}

	void OnOneOfUnitsChange()
	{
		UpdateCanAnyEnemySeeAlly( null, true, true );
	}

	void OnChangeUnitPoints( IgUnit unit, int amount, IgUnit.ChangePoints type )
	{
		if( unit == null )
			return;

		// Point changes on other units cannot change what is shown.
		if( unit != IgSingletonMonoBehaviour< IgCombat >.i.activeAlly && unit != IgSingletonMonoBehaviour< IgCombat >.i.targetEnemy )
			return;

		needUpdate = true;
	}

	/// <summary>
	/// Focus and moving units reset; the caches stay until the next rebuild.
	/// </summary>
	void OnNextTurn()
	{
		movingUnits.Clear();
		unitInFocus = null;
		UpdateMesh();
	}

	void OnStartTurn( IgUnit.Side side )
	{
		// Clearing the set lets every enemy report again during the new turn.
		enemiesThatSeenAlly.Clear();
		// Do not show notification and rotate enemies when mission is just loaded!
		// They was rotated when Mission was loaded
		UpdateCanAnyEnemySeeAlly();
	}
	
	/// <summary>
	/// Hides the previous selector, then picks a template by comparing statId case-insensitively
	/// with two fixed ids; the second also gets a 0.1 height offset. The chosen template instance
	/// itself is activated, not a copy.
	/// </summary>
	void CreateEnemySelector( IgUnit enemy )
	{
		if( enemySelectorObject != null )
		{
			Util.SetActiveSafe( enemySelectorObject, false );
		}

		enemySelectorOffset = 0;
		var mesh = MeshId.SelectEnemy;
		if( IgStringExtensions.EqualsIgnoreCase( enemy.statId, "MEX_BOSS_Machinegun" ) )
		{
			mesh = MeshId.SelectEnemyBossDesperado;
		}
		else if( IgStringExtensions.EqualsIgnoreCase( enemy.statId, "KOR_BOSS_Grenade" ) )
		{
			mesh = MeshId.SelectEnemyBossMoro;
			enemySelectorOffset = 0.1f;
		}
		
		enemySelectorObject = prefabs[ ( int ) mesh ].prefab;

		if( enemySelectorObject != null )
		{
			Util.SetActiveSafe( enemySelectorObject, true );
		}

	}

	/// <summary>
	/// Marks the mesh dirty and removes the old target objects first. Null or empty input, a
	/// missing graph or a missing prefab then leave none. Otherwise cells are graph node indexes,
	/// each getting one child placed at its node position.
	/// </summary>
	public void SetBossAttackCells( int[] cells, IgGraph graph )
	{
		UpdateMesh();
		
		DestroyBossAttackTargetObjects();

		if( cells == null || cells.Length == 0 || graph == null )
			return;

		if( bossAttackTargetPrefab == null )
			return;
		
		bossAttackTargetObjects = new GameObject[cells.Length];

		for( int i = 0; i < cells.Length; i++ )
		{
			bossAttackTargetObjects[i] = Radical.AddChild( gameObject, bossAttackTargetPrefab.transform );
			if( bossAttackTargetObjects[i] == null )
				continue;
			
			var node = graph[ cells[i] ];
			
			bossAttackTargetObjects[i].transform.position = node.position;
			
		}
	}

	/// <summary>
	/// Destroys immediately so the old targets disappear before new ones are created.
	/// </summary>
	void DestroyBossAttackTargetObjects()
	{
		if( bossAttackTargetObjects == null )
			return;

		foreach( var obj in bossAttackTargetObjects )
			if( obj != null )
				DestroyImmediate( obj );
		
		bossAttackTargetObjects = null;
	}

	/// <summary>
	/// Called from UpdateMeshImpl with the tutorial and infographics options.
	/// </summary>
	void ShowBossAttackTargetObjects( bool show )
	{
		if( bossAttackTargetObjects == null )
			return;
		
		foreach( var obj in bossAttackTargetObjects )
		{
			if( obj == null )
				continue;
			
			Util.SetActiveRecursivelySafe( obj, show );
		}
	}

	/// <summary>
	/// Setting the same unit again is a no-op; otherwise the rebuild is deferred to the next
	/// Update.
	/// </summary>
	public void FocusOnUnit( IgUnit unit )
	{
		if( unit == unitInFocus )
			return;

		unitInFocus = unit;
		needUpdate = true;
	}
}
