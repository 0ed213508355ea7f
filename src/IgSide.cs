/*
 * Four int-backed sides valued 0 to 3, in the order North, East, South, West.
 */
using UnityEngine;

public enum IgSide : int {
    North,
    East,
    South,
    West,
}
