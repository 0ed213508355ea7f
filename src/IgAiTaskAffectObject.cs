/*
 * Resolves a batch of drop objects one at a time in random order, with a random 0.01 to 0.1 second
 * pause between picks and a cap of about five successful fires per second. The task finishes once
 * every object has been handled.
 */
using UnityEngine;

public class IgAiTaskAffectObject : IgTask {
	IgCombat.DropObject[] objs;
	public int wave;
	static readonly float minDelay = 0.01f;
	static readonly float maxDelay = 0.1f;
	static readonly float firesPerSecond = 5f;

	int count;
	float delay;
	float time;
	int fires;

	public void AddObjects(IgCombat.DropObject[] _objs) {
		IgUtils.ArrayGrow(ref objs, count + _objs.Length);
		for(int i=0; i<_objs.Length; i++) {
			objs[count++] = _objs[i];
		}
	}

	public IgAiTaskAffectObject(IgCombat.DropObject[] objs, int wave) {
		this.objs = objs;
		this.wave = wave;
		count = objs.Length;
	}

	public override void OnStart() {
		count = objs.Length;
		delay = RandomDelay();
	}

	void Fire(IgCombat.DropObject obj) {
		// On success the object counts toward the rate cap; on failure it is removed with false
		// passed to RemoveDropObject.
		if(IgCombat.i.ProcessDropObjectOnCell(obj, obj.coord, wave)) {
			++fires;
		}
		else {
			IgCombat.i.RemoveDropObject(obj, false);
		}
	}

	public override void OnExecute(float dt) {
		base.OnExecute(dt);
		if(count > 0) {
			time += dt;
			delay -= dt;
			if(delay <= 0f) {
				// The rate is successful fires divided by elapsed task time. When it is above
				// five, delay stays at or below zero, so the next frame tries again.
				if(fires/time <= firesPerSecond) {
					int i = UnityEngine.Random.Range(0, count);
					Fire(objs[i]);

          // Swapping the fired object to the end and shrinking count keeps only unfired objects in
          // objs[0..count), so each object is picked exactly once.
          IgUtils.Swap<IgCombat.DropObject>(ref objs[i], ref objs[--count]);

					delay = RandomDelay();
				}
			}
		}
		if(count == 0) {
			ChangeState(State.Finished);
		}
	}

	float RandomDelay() {
		if (count > 0) {
			return UnityEngine.Random.Range(minDelay, maxDelay);
		}
		else return 0f;
	}
}
