/*
 * Internal interface, since no modifier is given, with one parameterless Localize method.
 */
using UnityEngine;

interface IgLocalize {
    void Localize();
}
