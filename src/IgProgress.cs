/*
 * Read-only progress contract: a float progress value and an isDone flag.
 */
using UnityEngine;

public interface IgProgress {
    float progress { get; }
    bool isDone { get; }
}
