/*
 * Builds a four-vertex quad and blinks its renderer: on for lightDuration, then off for the rest
 * of period, after an optional startDelay. Awake builds the mesh and starts the blinking
 * coroutine. StopProcessing halts the coroutine and hides the quad.
 */
using System.Collections;
using UnityEngine;

[AddComponentMenu("IG/FX/Blinking Light")]
public class IgBlinkingLight : MonoBehaviour {

	public float startDelay = 0.0F;
	public float period = 5.0F;
	public float lightDuration = 1.0F;
	public float radius = 0.1F;
	public Color color = Color.white;
	public Material material;
	public Camera renderCamera;

	
	Renderer meshRenderer = null;
	MeshFilter meshFilter = null;


	void Awake() {
		CreateMesh() ;
		StartProcessing() ;
	}


	void CreateMesh() {
		meshRenderer = renderer ;
		if(meshRenderer == null) {
			meshRenderer = gameObject.AddComponent<MeshRenderer>() ;
		}
		meshRenderer.sharedMaterial = material ;

		meshFilter = GetComponent<MeshFilter>() ;
		if(meshFilter == null) {
			meshFilter = gameObject.AddComponent<MeshFilter>() ;
		}

		if(!meshFilter.sharedMesh) {
			meshFilter.sharedMesh = new Mesh() ;
		}

		var mesh = meshFilter.sharedMesh;
		var vertices = new Vector3[4] ;
		var uvs = new Vector2[] {
			new Vector2(0, 0),
			new Vector2(0, 1),
			new Vector2(1, 1),
			new Vector2(1, 0),
		} ;
		var uvs1 = new Vector2[4] ;
		var colors = new Color[4] ;
		
		var i = 0 ;
		while(i < 4) {
			vertices[i] = Vector3.zero ;
			// All four vertices sit at the local origin, and uv1 holds each corner's offset scaled
			// by radius. For example, radius 0.1 maps UV (0,0) to (-0.1, -0.1) and UV (1,1) to
			// (0.1, 0.1).
			uvs1[i] = new Vector2((uvs[i].x * 2 - 1) * radius, (uvs[i].y * 2 - 1) * radius) ;
			colors[i] = color ;
			i ++ ;
		}
		
		mesh.vertices = vertices ;
		mesh.uv = uvs ;
		mesh.uv1 = uvs1 ;
		mesh.colors = colors ;
		// Two triangles, 0-1-2 and 2-3-0, cover the quad.
		mesh.triangles = new int[] { 0, 1, 2, 2, 3, 0 } ;
	}

	IEnumerator Process() {
		if(startDelay > 0.0F) {
			yield return new WaitForSeconds(startDelay) ;
		}

		while(true) {
			meshRenderer.enabled = true ;
			yield return new WaitForSeconds(this.lightDuration) ;
			meshRenderer.enabled = false ;
			// With period 5 and lightDuration 1, the light is off for 4 seconds. If lightDuration
			// is at least period, there is no off wait and the renderer is re-enabled in the same
			// frame.
			var d = this.period - this.lightDuration ;
			if(d > 0.0F) {
				yield return new WaitForSeconds(d) ;
			}
		}
	}

	void StartProcessing() {
		if(meshRenderer != null) {
			// The quad starts hidden only when there is a start delay; otherwise it is lit
			// immediately.
			meshRenderer.enabled = !(startDelay > 0.0F) ;
			StartCoroutine(Process()) ;
		}
	}

	void StopProcessing() {
		StopAllCoroutines() ;
		if(meshRenderer != null) {
			meshRenderer.enabled = false ;
		}
	}
}
