/*
 * Moves a unit in a straight line from where it stands to a destination, as a task driven by
 * OnStart, repeated OnExecute calls and then OnFinish or OnCancel. OnStart records the start point
 * and, through GetRunNodes, the graph nodes lying within runzone of that line, ordered by distance
 * along it. Each OnExecute advances the unit by moveSpeed times scaled time and lets UpdateRunZone
 * process at most one node per call through ProcessNode, which buries dead bodies on the node's
 * cell and notifies IgCombat. The task finishes only once the line is covered and the last node is
 * checked, and while running it reports the pending node's cell through unit.CheckPosition.
 */
using UnityEngine;
using LORROTEC.FendeTia.AI;
using LORROTEC.FendeTia.AI.Units;
using System;

public class IgAiTaskSpecialMove : IgAiTask
{
	public IgAiTaskSpecialMove (IgUnit unit, Vector3 destination, float _runzone) : base (unit)
	{
		destinationPoint = destination;
		runzone = _runzone;
	}

	public override void OnExecute (float dt)
	{
		base.OnExecute (dt);
		dt *= IgSingletonClassic<BrideRiaOptions>.instance.runSpeed; // Speed up simulation time
		
		// In turbo mode the unit is placed at the destination at once and no run nodes are
		// processed.
		if (unit.turboMode) {
			unit.SetupPosition (destinationPoint);
			ChangeState (IgTask.State.Finished);
			unit.CheckPosition = null;
		} else {
			// Start move run
			if (startRunDelay < 0)
			{
				unit.animator.SwitchToRun ();
				startRunDelay = .1f;
			}
			
			if (startRunDelay > 0)
			{
				startRunDelay -= dt;
				if (startRunDelay > 0)
					return;
				startRunDelay = 0;
			}
			
			offset += unit.moveSpeed * dt;
			
			var d = destinationPoint - startPoint;
			if (offset > d.magnitude) {
				// Nodes are checked strictly in order, so a checked last node means every node has
				// been processed.
				if (runNodes == null || runNodes.Length == 0 || runNodes[runNodes.Length - 1].check) {
					unit.SetupPosition (destinationPoint);
					ChangeState (IgTask.State.Finished);
					unit.CheckPosition = null;
				} else
					UpdateRunZone (startPoint + d.normalized * offset);
			} else {
				unit.SetupPosition (startPoint + d.normalized * offset);
				UpdateRunZone (unit.position);
			}
		}
	}

	public override void OnStart ()
	{
		// startPoint and runNodes are set here and OnExecute measures against them, so OnStart
		// must run before the first OnExecute.
		startPoint = unit.position;
		offset = 0;
		
		IgSingletonMonoBehaviour<IgCombat>.instance.OnPathStart (unit);
		SetRunZone ();
		PlayRunFX ();
		unit.CheckPosition = CheckPosition;
	}
	
	/// <summary>
	/// Reports the cell of the node at lastCheck, which is the next node to be processed, or the
	/// unit's own grid cell when the line crosses no nodes.
	/// </summary>
	IgCoord CheckPosition ()
	{
		if (runNodes == null || runNodes.Length == 0)
			return new IgCoord (IgSingletonMonoBehaviour<IgGrid>.instance.RemapToCellId (unit.position));
			
		return IgSingletonMonoBehaviour<BrideRia>.i.graph [runNodes [lastCheck].nodeIndex].coord;
	}

	public override void OnFinish ()
	{
		PlayWallBoomFX ();
		unit.animator.SwitchToIdle ();
		IgSingletonMonoBehaviour<IgCombat>.instance.OnPathGoalReach (unit, 0, true);
		StopRunFX ();
	}

	/// <summary>
	/// Cancelling only idles the animator and detaches CheckPosition; no goal is reported to
	/// IgCombat.
	/// </summary>
	public override void OnCancel ()
	{
		unit.animator.SwitchToIdle ();
		unit.CheckPosition = null;
	}

	public override void OnDrawGizmos ()
	{
		if (runNodes == null || runNodes.Length == 0)
			return;

		Vector3[] waypoints = null;
		for (var i = 0; i < runNodes.Length; i++)
			IgUtils.ArrayAppend (ref waypoints, IgSingletonMonoBehaviour<BrideRia>.instance.graph.GetNodePosition (runNodes [i].nodeIndex));

		IgDebugDraw.PolyLine (waypoints, Color.red);
	}

	void SetRunZone ()
	{
		runNodes = GetRunNodes (startPoint, destinationPoint, runzone);
	}
	
	/// <summary>
	/// Keeps graph nodes whose flattened projection t onto segment a to b lies between -0.1 and
	/// distance + 0.1 and whose perpendicular distance is at most r, sorted by t; returns an empty
	/// array, not null, when none qualify.
	/// </summary>
	public static RunNode[] GetRunNodes (Vector3 a, Vector3 b, float r)
	{
		var dir = IgUtils.To2D (b - a);
		var distance = dir.magnitude;
		dir.Normalize ();
		
		var graph = IgSingletonMonoBehaviour<BrideRia>.instance.graph;
		var nodeCount = graph.nodeCount;
		RunNode[] ret = null;
		
		for (var i = 0; i < nodeCount; i++) {
			var ad = IgUtils.To2D (graph [i].position - a);
			var t = Vector2.Dot (ad, dir);
			if (t < -0.1f ||
				t > distance + 0.1f)
				continue;

			if (Vector2.SqrMagnitude (ad - t * dir) <= r * r) {
				var node = new RunNode ();
				node.nodeIndex = i;
				node.check = false;
				node.t = t;
				IgUtils.ArrayAppend (ref ret, node);
			}
		}
		
		if (ret == null)
			return new RunNode[]{ };

		// The comparer never returns 0, so nodes with equal t end up in no defined order.
		Array.Sort (ret, (x, y) => (x.t >= y.t) ? 1 : -1);

		// Spreads out nodes closer than 0.05 along the line by pushing later t values forward by
		// 0.05 until the order resumes; for example t = 1.00, 1.02, 1.04, 2.00 becomes 1.00, 1.07,
		// 1.14, 2.00.
		for (var i = 0; i < ret.Length - 1; i++) {
			if (ret [i + 1].t - ret [i].t < 0.05f) {
				for (var j = i + 1; j < ret.Length; j++) {
					ret [j].t += 0.05f;
					if (j < ret.Length - 1 && ret [j].t < ret [j + 1].t)
						break;
				}
			}
		}

		return ret;
	}

	/// <summary>
	/// Checks at most one node per call, even when several lie behind pos. The last node is checked
	/// on the first call after lastCheck reaches it.
	/// </summary>
	void UpdateRunZone (Vector3 pos)
	{
		if (runNodes == null || runNodes.Length == 0)
			return;
		
		// t is pos projected onto the flattened run direction, so it can be compared with the t
		// values stored by GetRunNodes.
		var dir = IgUtils.To2D (pos - startPoint);
		var n = IgUtils.To2D (destinationPoint - startPoint).normalized;
		var t = Vector2.Dot (dir, n);
		
		// Advances when the next node's t is less than 0.05 ahead of the projected position;
		// lastCheck never goes past the final index, which is processed once.
		if ((lastCheck + 1 == runNodes.Length && !runNodes [lastCheck].check) ||
			(lastCheck + 1 < runNodes.Length && runNodes [lastCheck + 1].t < t + 0.05f)) {
			
			// Node lastCheck is processed when the unit nears the next node's t, not its own.
			runNodes [lastCheck].check = true;
			ProcessNode (runNodes [lastCheck].nodeIndex);
			if (lastCheck + 1 < runNodes.Length)
				lastCheck++;
		}
	}
	
	void ProcessNode (int node)
	{
		var coord = IgSingletonMonoBehaviour<BrideRia>.i.graph [node].coord;

		// Bury dead units which are being runned over
		foreach (var u in IgUnit.units) {
			// Only dead, not yet buried units on the node's cell other than the runner are buried;
			// IgCombat is told of the node entry either way.
			if (u.coord != coord)
				continue;
			if (u.alive)
				continue;
			if (u.isBuried)
				continue;
			if (u == unit)
				continue;
			
			u.BuryDeadBody (unit, false);
		}
		
		IgSingletonMonoBehaviour<IgCombat>.instance.OnPathNodeEnter (node, unit);
	}

	/// <summary>
	/// Ends the run early at the pending node: processes it, places the unit on its graph position
	/// and finishes; does nothing without run nodes or when the task is not executing.
	/// </summary>
	public void Interrupt ()
	{
		if (runNodes == null || runNodes.Length == 0)
			return;
		if (state != State.Executing)
			return;

		ProcessNode (runNodes [lastCheck].nodeIndex);
		unit.SetupPosition (IgSingletonMonoBehaviour<BrideRia>.instance.graph.GetNodePosition (runNodes [lastCheck].nodeIndex));
		ChangeState (IgTask.State.Finished);
		unit.CheckPosition = null;
	}

	void PlayWallBoomFX ()
	{
		// Among the four neighbouring sides, picks the fence with a surface whose direction best
		// matches the run direction, and plays hit effects only if that match lies within
		// maxWallBoomFXAngle; a unit with no destinationPoints skips this.
		if (unit.destinationPoints == null)
			return;

		var dir = IgUtils.To2D(destinationPoint - startPoint).normalized;
		var maxUp = -2f;
		IgGrid.Fence selectedFence = null;

		for (var i = 0; i < 4; i++) {
			var coord = unit.coord.NeighbourCoord ((IgSide)i);
			var sideDir = IgSideDesc.Get ((IgSide)i).direction2D;
			var up = Vector2.Dot (dir, sideDir);
			
			if (up <= maxUp)
				continue;

			var fence = IgSingletonMonoBehaviour<IgGrid>.instance.FindFenceData (unit.coord, coord);
			if (fence == null)
				continue;

			if (fence.surface == IgGrid.Fence.Surface.None)
				continue;

			maxUp = up;
			selectedFence = fence;
		}
		
		// With no fence found maxUp stays -2 and this returns; a fence met 60 degrees off the run
		// gives 0.5, below cos 45 of about 0.71, so nothing plays either.
		if (maxUp < Mathf.Cos(maxWallBoomFXAngle * Mathf.Deg2Rad))
			return;

		unit.resources.PlayParticlesImpl (selectedFence.surface == IgGrid.Fence.Surface.Metal ? "FX_Single_Hit_metall" : "FX_Single_Hit", 1);
		IgAudioSourceControl.PlayAudioSource (unit.gameObject.transform, selectedFence.surface == IgGrid.Fence.Surface.Metal ? "Single_Hit_Metal_sound" : "Single_Hit_Wood_sound");
		unit.resources.ExplosionFXImpl ("fx_explosion_hit");
		// Queues a 1.5-second wait after the impact.
		unit.taskQueue.AddTask (new IgAiTaskWait (unit, 1.5f));
	}

	void PlayRunFX ()
	{
		runsParts = unit.resources.PlayParticlesImpl ("FX_Run", 1);		
	}
	
	void StopRunFX ()
	{
		if (runsParts == null || runsParts.Length == 0)
			return;
		unit.resources.StopParticlesImpl (runsParts);
	}
	
	/// <summary>
	/// Negative means the run animation has not been started, positive is the remaining start
	/// delay, zero means the unit is moving.
	/// </summary>
	float startRunDelay = -1;
	
	const float maxWallBoomFXAngle = 45f; // degrees

	float offset;
	Vector3 startPoint;
	Vector3 destinationPoint;
	float runzone;
	RunNode[] runNodes;
	int lastCheck;
	
	[DoNotSerialize]
	ParticleSystem[] runsParts;
	
	public struct RunNode
	{
		public int nodeIndex;
		public bool check;
		/// <summary>
		/// Projection of the node along the run line, possibly pushed forward by the spacing pass
		/// in GetRunNodes.
		/// </summary>
		public float t;
	}
}
