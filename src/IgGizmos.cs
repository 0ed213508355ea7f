/*
 * Draws Unity gizmos in a chosen color: lines, wire spheres, closed contours and horizontal
 * circles, plus grid and path cells read from the BrideRia singleton. The circle and cell helpers
 * build point lists and pass them to DrawContour.
 */
using UnityEngine;

public static class IgGizmos
{

	public static void DrawLine( Vector3 start, Vector3 end, Color color )
	{
		Gizmos.color = color;
		Gizmos.DrawLine( start, end );
	}

	public static void DrawWireSphere( Vector3 center, float radius, Color color )
	{
		Gizmos.color = color;
		Gizmos.DrawWireSphere( center, radius );
	}

	/// <summary>
	/// Draws a closed polyline: each point to the next, then the last back to the first. points
	/// must hold at least one entry.
	/// </summary>
	public static void DrawContour( Vector3[] points, Color color )
	{
		Gizmos.color = color;

		for( int iPoint = 0; iPoint < points.Length - 1; iPoint++ )
		{
			Gizmos.DrawLine( points[ iPoint ], points[ iPoint + 1 ] );
		}

		Gizmos.DrawLine( points[ points.Length - 1 ], points[ 0 ] );
	}

	public static void DrawCircle( Vector3 position, float radius, int segments, Color color )
	{
		if( segments < 3 )
			return;

		// Holds segments + 1 points because the last angle is 2π and repeats the first point. The
		// circle lies in the XZ plane at the center's height.
		Vector3[] points = new Vector3[ segments + 1 ];

		for( int iPoint = 0; iPoint <= segments; iPoint++ )
		{
			float angle = iPoint * 2 * Mathf.PI / segments;
			points[ iPoint ].x = position.x + radius * Mathf.Cos( angle );
			points[ iPoint ].y = position.y;
			points[ iPoint ].z = position.z + radius * Mathf.Sin( angle );
		}

		DrawContour( points, color );
	}

	public static void DrawCellAt( Vector3 v )
	{
		IgGrid grid = IgSingletonMonoBehaviour<BrideRia>.instance.grid;

		int cellIndex = grid.FindCellIndexAt( v );

		DrawContour( grid.CalcCellQuadByIndex( cellIndex, 0.001f ), Color.green );
	}

	public static void DrawCellAtGrid( Vector3 v, IgGrid grid )
	{
		int cellIndex = grid.FindCellIndexAt( v );

		DrawContour( grid.CalcCellQuadByIndex( cellIndex, 0.001f ), Color.green );
	}

	public static void DrawPath( IgCombat.PathDetails pathDetails )
	{
		// draw path cells
		for( int iPath = 0; iPath < pathDetails.path.Length; iPath++ )
		{
			Vector3 v = IgSingletonMonoBehaviour<BrideRia>.instance.graph.GetNodePosition( pathDetails.path[ iPath ] );
			// Draws squares 1.2 units wide, raised 0.1 above each node. Indices up to and
			// including stepsAvailable are green and the rest white, so stepsAvailable 3 colors
			// four cells green.
			DrawContour( new Vector3[] { v + new Vector3( -0.6f, 0.1f, -0.6f ), v + new Vector3( -0.6f, 0.1f, 0.6f ), v + new Vector3( 0.6f, 0.1f, 0.6f ), v + new Vector3( 0.6f, 0.1f, -0.6f ) }, iPath <= pathDetails.stepsAvailable ? Color.green : Color.white );
		}
	}
}
