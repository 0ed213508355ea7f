/*
 * Holds an icon's UV rectangle plus a normal and a grayscale material.
 */
using UnityEngine;

public struct IgIconDesc {
    public Rect      uv;
    public Material  material;
    public Material  grayscaleMaterial;
}
