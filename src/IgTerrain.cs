/*
 * On Awake, if the terrain path passes IsValuable, loads the TerrainData and Terrain resources at
 * that path and keeps instantiated copies of both. Otherwise it logs a message pointing at this
 * object.
 */
using UnityEngine;

public class IgTerrain : MonoBehaviour 
{
    public string terrain;

	TerrainData terrainData;
	Terrain terrainInstance;

	void Awake()
	{
		if(terrain.IsValuable())
		{
			terrainData = (TerrainData)Instantiate(Resources.Load(terrain, typeof(TerrainData)));
			terrainInstance = (Terrain)Instantiate(Resources.Load(terrain, typeof(Terrain)));
		}
		else
		{
			Debug.Log("No terrain specified!", gameObject);
		}
	}
}
