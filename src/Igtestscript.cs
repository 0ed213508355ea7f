using UnityEngine;

public class Igtestscript : MonoBehaviour {

	// Use this for initialization
	void Start () {
	}
}
