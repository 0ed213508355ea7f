/*
 * Two cursor kinds with implicit values: Default is 0 and Clock is 1.
 */
using UnityEngine;

public enum IgCursor {
    Default,
    Clock,
}
