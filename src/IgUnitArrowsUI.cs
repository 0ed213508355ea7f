/*
 * Draws screen-edge arrows toward targets while the combat side is player-controlled. Each
 * LateUpdate it projects either the living units of other sides or the enemy spawn cells into UI
 * space, and IgMath.TruncByRect, run against an inset screen rectangle, decides which of them get
 * an arrow. Arrow records are filled in order by RecalculateArrow, which reports any that moved
 * past updateThreshold, and unused slots are then switched off. Only when something changed are
 * the arrows' quads rewritten into the single mesh built in Awake. The material colour also pulses
 * between color1 and color2 once every blinkPeriod.
 */
using System;
using LORROTEC.FendeTia.Ai.Units;
using UnityEngine;

public class IgUnitArrowsUI : MonoBehaviour
{
	public Material material;
	public float arrowSize = 10f;
	public float updateThreshold = 0.01f;
	public Color color1 = Color.red;
	public Color color2 = Color.yellow;
	public float blinkPeriod = 1f;
	public bool onUnits = true;
	
	/// <summary>
	/// Starts with 16 slots and only ever grows. Slot i is also quad i in the mesh.
	/// </summary>
	private Arrow[] arrows = new Arrow[16];
	private Mesh mesh;
	private MeshFilter meshFilter;
	
	/// <summary>
	/// Accumulates frame time and wraps to 0 at blinkPeriod to drive the colour pulse.
	/// </summary>
	private float time;

	void LateUpdate() {
		var combat = IgSingletonMonoBehaviour<IgCombat>.i;
		var combatUI = IgSingletonMonoBehaviour<IgCombatUI>.i;
		// With no combat, no combat UI or an inactive camera, nothing is updated, not even the
		// blink.
		if (combat == null || combatUI == null || combatUI.camera == null || !combatUI.camera.gameObject.IsActiveSafe()) {
			return;
		}
		// Counts the arrows filled this frame. RecalculateArrow advances it.
		int arrowId = 0;
		bool changed = false;
		if (combat.IsControledByPlayer(combat.side)) {
			var screenRect = combatUI.ScreenRect();
			// Shrinks the screen rectangle by arrowSize on each side, so a quad of half-width
			// arrowSize stays inside. For example, a 1000-wide rect with arrowSize 10 keeps x
			// between 10 and 990.
			screenRect.xMin += arrowSize;
			screenRect.yMin += arrowSize;
			screenRect.xMax -= arrowSize;
			screenRect.yMax -= arrowSize;
			var aspect = combatUI.camera.aspect;
			if (onUnits) {
				// Grows the array so there is at least one slot per unit, and arrowId cannot run
				// past the end.
				if (arrows.Length < IgUnit.units.Length) {
					Array.Resize(ref arrows, IgUnit.units.Length);
				}
				foreach (var unit in IgUnit.units) {
					// Dead units and units on combat.side get no arrow.
					if (!unit.alive || (unit.side == combat.side)) {
						continue;
					}
					Vector2 uiPt = combatUI.WorldToUISpace(unit.transform.position);
					if (IgMath.TruncByRect(ref uiPt, screenRect)) {
						changed |= RecalculateArrow(ref arrowId, uiPt, aspect);
					}
				}
			}
			else if (IgSingletonMonoBehaviour<IgSceneUI>.instance.enemiesSpawnInfo != null) {
				if (arrows.Length < IgSingletonMonoBehaviour<IgSceneUI>.instance.enemiesSpawnInfo.Count) {
					Array.Resize(ref arrows, IgSingletonMonoBehaviour<IgSceneUI>.instance.enemiesSpawnInfo.Count);
				}
				foreach (var enemySpawnInfo in IgSingletonMonoBehaviour<IgSceneUI>.instance.enemiesSpawnInfo) {
					Vector2 uiPt = combatUI.WorldToUISpace(IgSingletonMonoBehaviour<BrideRia>.instance.grid.CalcCellCenter(enemySpawnInfo.coordId));
					if (IgMath.TruncByRect(ref uiPt, screenRect)) {
						changed |= RecalculateArrow(ref arrowId, uiPt, aspect);
					}
				}
			}
			else {
				// With neither source, the array is emptied and a rebuild is forced, so the mesh
				// drops to zero quads.
				arrows = new Arrow[0];
				changed = true;
			}
		}
		// Slots past the visible count are switched off. If any of them was active, the mesh must
		// be rebuilt to remove its quad.
		int visibleArrowsCount = arrowId;
		for (; arrowId < arrows.Length; arrowId++) {
			if (arrows[arrowId].active) {
				changed = true;
			}
			arrows[arrowId].active = false;
		}
		if (changed) {
			var vertices = mesh.vertices;
			var uvs = mesh.uv;
			var colors = mesh.colors;
			var tris = mesh.triangles;
			bool resized = false;
			// Vertex, uv and colour buffers need 4 entries per arrow. Any growth is noted in
			// resized.
			resized = IgUtils.ArrayGrow(ref vertices, visibleArrowsCount * 4) || resized;
			resized = IgUtils.ArrayGrow(ref uvs, visibleArrowsCount * 4) || resized;
			resized = IgUtils.ArrayGrow(ref colors, visibleArrowsCount * 4) || resized;
			// The index buffer is sized to exactly 6 per arrow, so quads past the visible count
			// are no longer drawn. For example, 3 arrows give 12 vertex slots and 18 indices.
			Array.Resize(ref tris, visibleArrowsCount * 6);
			for (int i = 0; i < visibleArrowsCount; i++) {
				var arrow = arrows[i];
				// The arrays come from the current mesh, so an arrow that didn't move keeps the
				// vertices written for its slot earlier.
				if (!arrow.updated) {
					continue;
				}
				int vBegin = i * 4;
				// Corners run bottom-left, bottom-right, top-right, top-left around the arrow
				// point, rotated by the arrow's angle, giving a square of side 2 × arrowSize.
				vertices[vBegin + 0] = arrow.rot * new Vector3(-arrowSize, -arrowSize, 0) + (Vector3) arrow.pt;
				vertices[vBegin + 1] = arrow.rot * new Vector3( arrowSize, -arrowSize, 0) + (Vector3) arrow.pt;
				vertices[vBegin + 2] = arrow.rot * new Vector3( arrowSize,  arrowSize, 0) + (Vector3) arrow.pt;
				vertices[vBegin + 3] = arrow.rot * new Vector3(-arrowSize,  arrowSize, 0) + (Vector3) arrow.pt;
				uvs[vBegin + 0].Set(0, 0);
				uvs[vBegin + 1].Set(1, 0);
				uvs[vBegin + 2].Set(1, 1);
				uvs[vBegin + 3].Set(0, 1);
				colors[vBegin + 0] = Color.white;
				colors[vBegin + 1] = Color.white;
				colors[vBegin + 2] = Color.white;
				colors[vBegin + 3] = Color.white;
				int tBegin = i * 6;
				// Two triangles, 0-1-2 and 2-3-0, cover the quad.
				tris[tBegin + 0] = vBegin + 0;
				tris[tBegin + 1] = vBegin + 1;
				tris[tBegin + 2] = vBegin + 2;
				tris[tBegin + 3] = vBegin + 2;
				tris[tBegin + 4] = vBegin + 3;
				tris[tBegin + 5] = vBegin + 0;
			}
			if (resized) {
				mesh.Clear();
			}
			// Vertices are assigned before triangles, so the new indices refer to vertices that
			// already exist.
			mesh.vertices = vertices;
			mesh.uv = uvs;
			mesh.colors = colors;
			mesh.triangles = tris;
		}
		time += Time.deltaTime;
		if (time >= blinkPeriod) {
			time = 0f;
		}
		// k runs from 0 to 2 over one period, and the lerp factor folds it into 0→1→0. For
		// example, with blinkPeriod 1 and time 0.75, k is 1.5 and the factor is 0.5.
		float k = time / blinkPeriod * 2;
		renderer.material.color = Color.Lerp(color1, color2, k <= 1 ? k : 2-k);
	}
	
	/// <summary>
	/// Rewrites slot index only if it was inactive or its point moved beyond updateThreshold, and
	/// marks that slot updated. The index always advances. The angle is Atan2(-x, y·aspect): a
	/// point at (0, positive y) gives 0°, and a point at (positive x, 0) gives -90°.
	/// </summary>
	private bool RecalculateArrow(ref int index, Vector2 uiPt, float aspect) {
		bool changed = false;
		if (!arrows[index].active || !IgMath.CompareVectors(arrows[index].pt, uiPt, updateThreshold)) {
			arrows[index].active = true;
			arrows[index].updated = true;
			arrows[index].pt = uiPt;
			float angle = Mathf.Atan2(-uiPt.x, uiPt.y * aspect) * Mathf.Rad2Deg;
			arrows[index].rot = Quaternion.Euler(0, 0, angle);
			changed = true;
		}
		else {
			arrows[index].updated = false;
		}
		index++;
		return changed;
	}
	
	/// <summary>
	/// active means the slot is in use this frame. updated means its quad must be rewritten.
	/// </summary>
	private struct Arrow
	{
		public bool active, updated;
		public Vector2 pt;
		public Quaternion rot;
	}

	/// <summary>
	/// Adds a MeshFilter and MeshRenderer if missing and gives them one mesh. LateUpdate then edits
	/// that mesh in place.
	/// </summary>
	void Awake() {
		if (meshFilter == null) {
			meshFilter = gameObject.AddComponent<MeshFilter>();
		}
		if (renderer == null) {
			gameObject.AddComponent<MeshRenderer>();
		}
		if (mesh == null) {
			mesh = new Mesh();
		}
		meshFilter.sharedMesh = mesh;
		renderer.sharedMaterial = material;
	}
	
	void OnDestroy() {
	}

	public void Show(bool s) {
		this.SetActiveRecursivelySafe(s);
	}
}
