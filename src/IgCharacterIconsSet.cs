/*
 * Builds and caches materials for icons in several variants. A flat index is iconId + variantId *
 * icons.Length, and Awake maps each name+suffix key to that index. GetIcon makes copies of the
 * variant's normal and grayscale materials the first time an index is requested, gives them the
 * icon texture and that variant's offset and scale, and caches them. Each edit method destroys the
 * whole cache so materials are rebuilt from the new arrays; the name dictionary is built only in
 * Awake.
 */
using System;

using System.Collections.Generic;

using UnityEngine;

public class IgCharacterIconsSet : MonoBehaviour
{
  [SerializeField, HideInInspector]
  public Icon[] icons = new Icon[] {};

  [SerializeField, HideInInspector]
  public Variant[] variants = new Variant[] {};

  private IgIconDesc[] iconsDesc = new IgIconDesc[] {};

  private readonly Dictionary<string, int> iconsDictionary = new Dictionary<string, int>();

  private void Awake() {
    MakeIconsDictionary();
  }


  private void OnDestroy() {
    variants = null;
    DestroyIconsDesc();
  }

  private void DestroyIconsDesc() {
    for (int i = 0; i < iconsDesc.Length; ++i) {
      IgUtils.SafeDestroyImmediate(ref iconsDesc[i].material);
      IgUtils.SafeDestroyImmediate(ref iconsDesc[i].grayscaleMaterial);
    }
    iconsDesc = new IgIconDesc[] {};
  }


  public bool GetIcon(string name, out IgIconDesc icon) {
    return GetIcon(FindIcon(name), out icon);
  }

  /// <summary>
  /// Example: 3 icons and 2 variants give 6 indices; idx 4 is icon 4 % 3 = 1 in variant 4 / 3 = 1.
  /// </summary>
  public bool GetIcon(int idx, out IgIconDesc icon) {
    int iconsTotal = icons.Length * variants.Length;
    if (icons == null || idx < 0 || idx >= iconsTotal) {
      icon = new IgIconDesc();
      return false;
    }

    // Resize keeps existing entries and adds empty ones; an entry with no material is built on
    // demand below.
    if (iconsDesc.Length != iconsTotal) {
      System.Array.Resize(ref iconsDesc, iconsTotal);
    }

    if (iconsDesc[idx].material == null) {
      CreateIconDesc(icons[idx % icons.Length], idx / icons.Length, ref iconsDesc[idx]);
    }

    icon = iconsDesc[idx];
    return true;
  }

  public bool CheckIcon(string name) {
    return FindIcon(name) >= 0;
  }

  private int FindIcon(string iconName) {
    int icon;
    // Names are looked up in upper case; -1 means no name+suffix key matched.
    if (!iconsDictionary.TryGetValue(iconName.ToUpper(), out icon)) {
      return -1;
    }

    return icon;
  }

  private void CreateIconDesc(Icon icon, int variant, ref IgIconDesc iconDesc) {
    Variant v = variants[variant];
    IconParameters parameters = icon.parameters[variant];

    iconDesc.material = (Material)UnityEngine.Object.Instantiate(v.normalMaterial);
    iconDesc.material.name = v.normalMaterial.name + icon.name;
    iconDesc.material.mainTexture = icon.texture;
    iconDesc.material.mainTextureOffset = parameters.offset;
    iconDesc.material.mainTextureScale = parameters.tileScale;

    iconDesc.grayscaleMaterial = (Material)UnityEngine.Object.Instantiate(v.grayscaleMaterial);
    iconDesc.grayscaleMaterial.mainTexture = icon.texture;
    iconDesc.grayscaleMaterial.mainTextureOffset = parameters.offset;
    iconDesc.grayscaleMaterial.mainTextureScale = parameters.tileScale;

    // The whole quad is used; the icon's region of the texture comes from the material's offset
    // and scale.
    iconDesc.uv = new Rect(0.0f, 0.0f, 1.0f, 1.0f);
  }


  public Icon AddIcon() {
    Icon descr = new Icon();
    descr.name = "NEW ICON";
    descr.parameters = new IconParameters[variants.Length];
    for (int i = 0; i < descr.parameters.Length; ++i) {
      descr.parameters[i] = new IconParameters();
    }

    IgUtils.ArrayAppend(ref icons, descr);

    DestroyIconsDesc();

    return descr;
  }

  public void RemoveIcon(Icon icon) {
    IgUtils.ArrayRemove(ref icons, icon);

    DestroyIconsDesc();
  }


  public Variant AddVariant() {
    string newName = "_NEW";
    // Tries "_NEW", "_NEW1", "_NEW2" and so on, taking the first suffix no variant uses.
    for (int offset = 0; ; ++offset) {
      string name = newName + (offset == 0 ? String.Empty : offset.ToString());
      int i = 0;
      for (; i < variants.Length; ++i) {
        if (variants[i].suffix == name) {
          break;
        }
      }
      if (i == variants.Length) {
        newName = name;
        break;
      }
    }

    Variant variant = new Variant();
    variant.suffix = newName;

    IgUtils.ArrayAppend(ref variants, variant);

    for (int i = 0; i < icons.Length; ++i) {
      // Every icon gets a parameter slot for the new variant, keeping parameters indexed by
      // variant.
      IgUtils.ArrayAppend(ref icons[i].parameters, new IconParameters());
    }

    DestroyIconsDesc();

    return variant;
  }

  public void DelVariant(int varId) {
    if (varId < 0 || varId >= variants.Length) {
      return;
    }

    IgUtils.ArrayRemoveAt(ref variants, varId);

    for (int i = 0; i < icons.Length; ++i) {
      IgUtils.ArrayRemoveAt(ref icons[i].parameters, varId);
    }

    DestroyIconsDesc();
  }


  private void MakeIconsDictionary() {
    iconsDictionary.Clear();

    if (icons == null) {
      return;
    }

    for (int varId = 0; varId < variants.Length; ++varId) {
      for (int iconId = 0; iconId < icons.Length; ++iconId) {
        string iconPrefix = icons[iconId].name + variants[varId].suffix;
        // On duplicate keys the first match, lowest variant then lowest icon, is kept.
        if (!iconsDictionary.ContainsKey(iconPrefix)) {
          iconsDictionary.Add(iconPrefix, iconId + varId * icons.Length);
        }
      }
    }
  }


  [Serializable]
  public class IconParameters
  {
    public float scale = 1.0f;
    public Vector2 offset = new Vector2(0.0f, 0.0f);

    public Vector2 tileScale {
      get {
        // Scale 2 gives tile scale (0.5, 0.5), a zoom-in; zero or negative scale falls back to 1.
        float inversedScale = scale > 0.0f ? 1.0f / scale : 1.0f;
        return new Vector2(inversedScale, inversedScale);
      }
    }
  }

  [Serializable]
  public class Icon
  {
    public string name;
    public Texture2D texture;
    public IconParameters[] parameters;
  }

  [Serializable]
  public class Variant
  {
    public string suffix;
    public Material normalMaterial;
    public Material grayscaleMaterial;
  }
}
