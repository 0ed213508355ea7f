/*
 * Contract for saved loot that acts when picked up at a position.
 */
using UnityEngine;


[SaveGameSerialize]
public interface IgLoot {
    void Pickup(Vector3 position, IgUnit gravedigger);
}
