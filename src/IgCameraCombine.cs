/*
 * Runs a group of camera tasks as one task, starting, executing, finishing and forwarding input,
 * render and state events to each member in insertion order. It finishes when all members, or any
 * one member (chosen at construction), have left the Created and Executing states.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class IgCameraCombine : IgCameraTask {
	public enum FinishCondition {
		FINISH_ANY,
		FINISH_ALL
	}
	
	private LinkedList<IgCameraTask> tasks = new LinkedList<IgCameraTask>();
	public readonly FinishCondition finishCondition;

	public IEnumerator GetEnumerator() {
		return tasks.GetEnumerator();
	}
	
	/// <summary>
	/// The default is to wait for every member.
	/// </summary>
	public IgCameraCombine() {
		finishCondition = FinishCondition.FINISH_ALL;
	}

	public IgCameraCombine(FinishCondition fc) {
		finishCondition = fc;
	}

	public IgCameraCombine Add(IgCameraTask t) {
		tasks.AddLast(t);
		return this;
	}

	/// <summary>
	/// An empty group counts as idle.
	/// </summary>
	public override bool IsIdle() {
		foreach (IgCameraTask t in tasks) {
			if (!t.IsIdle()) {
				return false;
			}
		}
		return true;
	}
	
	public override void SetCamera(IgCamera c) {
		foreach (IgCameraTask t in tasks) {
			t.SetCamera(c);
		}
	}
	
	public override void OnStart() {
		foreach (IgCameraTask t in tasks) {
			t.Start();
		}
	}
	
	public override void OnExecute(float dt) {
		// With FINISH_ALL an empty group finishes on its first execution, while with FINISH_ANY an
		// empty group never finishes.
		bool done = true;
		switch (finishCondition) {
			case FinishCondition.FINISH_ALL: {
				done = true;
				foreach (IgCameraTask t in tasks) {
					t.Execute(dt);
					// A member still in Created counts as unfinished.
					if (t.state == IgCameraTask.State.Created || t.state == IgCameraTask.State.Executing) {
						done = false;
					}
				}
				break;
			}
			case FinishCondition.FINISH_ANY: {
				done = false;
				// Every member is still executed in the frame in which one of them finishes.
				foreach (IgCameraTask t in tasks) {
					t.Execute(dt);
					if (t.state != IgCameraTask.State.Created && t.state != IgCameraTask.State.Executing) {
						done = true;
					}
				}
				break;
			}
		}
		if (done) {
			Finish();
		}
	}
	
	public override void OnFinish() {
		foreach (IgCameraTask t in tasks) {
			t.Finish();
		}
	}
	
	public override void OnZoom(float amount) {
		foreach (IgCameraTask t in tasks) {
			t.OnZoom(amount);
		}
	}
	
	public override void OnPanStart(Vector2 point) {
		foreach (IgCameraTask t in tasks) {
			t.OnPanStart(point);
		}
	}

	public override void OnPanMove(Vector2 point) {
		foreach (IgCameraTask t in tasks) {
			t.OnPanMove(point);
		}
	}

	public override void OnPanEnd(Vector2 point) {
		foreach (IgCameraTask t in tasks) {
			t.OnPanEnd(point);
		}
	}
	
	public override void OnNewState(IgCameraTask.State newState) {
		foreach (IgCameraTask t in tasks) {
			t.OnNewState(newState);
		}
	}
	
	public override void OnDrawGizmos() {
		foreach (IgCameraTask t in tasks) {
			t.OnDrawGizmos();
		}
	}
	
	public override void OnRender() {
		foreach (IgCameraTask t in tasks) {
			t.OnRender();
		}
	}
}
