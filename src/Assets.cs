/*
 * Loads the art bundle embedded in the assembly once, hands it to FxAssets, and gathers its
 * numbered colourway materials. Icon, Colour and BuildModel then read that shared state, so they
 * depend on Load having run first; until then, or if loading fails, they fall back to no icon, no
 * recolouring and primitive boxes. Hold is pure geometry that turns an item's size into a hand
 * pose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Presents;

// The art bundle embedded in this assembly: a model per present as
// models/<model>, an icon as icons/<model>, and colourways as colours/N.
// Without it, presents are plain boxes.
internal static class Assets
{
    /// <summary>
    /// Stays null until Load succeeds; Icon and BuildModel test it to choose between bundle assets
    /// and fallbacks.
    /// </summary>
    private static AssetBundle _bundle;
    /// <summary>
    /// Starts empty, so Colour does nothing before Load or when the bundle has no colourways.
    /// </summary>
    private static Material[] _colours = Array.Empty<Material>();

    internal static void Load()
    {
        // Keeps Load idempotent, so a second call reuses the first bundle instead of loading it
        // again.
        if (_bundle != null)
            return;
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Presents.presents"))
        {
            if (s == null)
            {
                Plugin.Log.LogWarning("No art bundle in this build: plain boxes.");
                return;
            }
            var data = new byte[s.Length];
            int at = 0;
            // Stream.Read can return fewer bytes than asked, so the loop keeps reading until the
            // buffer is full or the stream ends.
            while (at < data.Length)
            {
                int n = s.Read(data, at, data.Length - at);
                if (n <= 0)
                    break;
                at += n;
            }
            _bundle = AssetBundle.LoadFromMemory(data);
        }

        if (_bundle == null)
        {
            Plugin.Log.LogError("The art bundle didn't load: plain boxes.");
            return;
        }

        FxAssets.Bundle = _bundle;

        var cols = new List<Material>();
        // Colourways are read from colours/1 upward and the first missing number stops the scan;
        // colours/1, /2 and /4 would give two colourways.
        while (_bundle.Contains("colours/" + (cols.Count + 1)))
        {
            Material m = _bundle.LoadAsset<Material>("colours/" + (cols.Count + 1));
            if (m == null)
                break;
            cols.Add(m);
        }
        _colours = cols.ToArray();
        Plugin.Verbose($"Art bundle loaded, {_colours.Length} colourways.");
    }

    internal static Sprite Icon(ItemDef def) =>
        _bundle != null ? _bundle.LoadAsset<Sprite>("icons/" + def.Model) : null;

    // One of the colourways, picked by the look seed.
    internal static void Colour(Transform model, int lookSeed)
    {
        if (model == null || _colours.Length == 0)
            return;
        // The list is built from colours/1, so with 3 colourways a seed of 7 gives index 1, which
        // is colours/2.
        Material col = _colours[lookSeed % _colours.Length];
        // Collects every MeshRenderer including inactive ones into the shared scratch list, which
        // is cleared afterwards so it holds no references between calls.
        model.GetComponentsInChildren(true, Found);
        for (int i = 0; i < Found.Count; i++)
            Found[i].sharedMaterial = col;
        Found.Clear();
    }

    // Position and Euler rotation for an item in the hand, by its size:
    // two-handed items are held level, one-handed ones tilted.
    internal static void Hold(Vector3 size, bool twoHanded, out Vector3 at, out Vector3 rotation)
    {
        var half = new Vector3(0f, size.y / 2f, 0f);
        if (twoHanded)
        {
            rotation = new Vector3(0f, 90f, 0f);
            // Lowering by half the height puts the item's vertical middle at the hand rather than
            // its base.
            at = -half;
            return;
        }
        Quaternion tilt = Quaternion.Euler(3.72f, 108.4f, 0.29f) * Quaternion.Euler(90f, 0f, 0f);
        if (size.x > size.z)
            tilt *= Quaternion.Euler(0f, 90f, 0f);
        rotation = tilt.eulerAngles;
        var neutral = new Vector3(0f, 0.13f, 0f);
        var right = new Vector3(-0.01f, 0.23f, -0.21f);
        // The smaller footprint side over 0.5 sets the blend: a 0.25 side lands halfway from
        // neutral to right, and 0.5 or more reaches right. The tilted half height is then taken
        // off so the middle sits there.
        at = Vector3.Lerp(neutral, right, Mathf.Min(size.x, size.z) / 0.5f) - tilt * half;
    }

    // The model under parent; the renderer gets its colourway from Colour.
    // Without the bundle the fallback is a plain box.
    internal static Renderer BuildModel(ItemDef def, Transform parent, out Vector3 size)
    {
        size = def.Size;
        GameObject prefab = _bundle != null
            ? _bundle.LoadAsset<GameObject>("models/" + def.Model)
            : null;
        if (prefab != null)
        {
            Transform model = Object.Instantiate(prefab, parent, false).transform;
            model.name = def.Model;
            if (def == Catalog.Socks)
            {
                model.localRotation = Quaternion.Euler(90f, 0f, 0f);
                model.localPosition = new Vector3(0f, size.y / 2f, -size.z / 2f);
            }
            // Searches inactive children too; the result is null if the prefab has no
            // MeshRenderer.
            return model.GetComponentInChildren<MeshRenderer>(true);
        }
        // Body spans 0 to 0.8 of the height (centre 0.4, scale 0.8), and the lid fills the top
        // fifth, 4% wider and brighter.
        MeshRenderer body = Box(parent, "Body", new Vector3(0f, size.y * 0.4f, 0f),
                                new Vector3(size.x, size.y * 0.8f, size.z), def.Grey);
        if (def.Kind.HasValue)
            Box(parent, "Lid", new Vector3(0f, size.y * 0.9f, 0f),
                new Vector3(size.x * 1.04f, size.y * 0.2f, size.z * 1.04f), def.Grey * 1.2f);
        return body;
    }

    private static MeshRenderer Box(Transform parent, string name, Vector3 at, Vector3 size, Color c)
    {
        GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // DestroyImmediate removes the collider in the same frame, so the visual parts never
        // collide.
        Object.DestroyImmediate(part.GetComponent<Collider>());
        part.name = name;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = at;
        part.transform.localScale = size;
        // Each box gets its own new material.
        var mat = new Material(Shader.Find("HDRP/Lit"));
        mat.SetColor("_BaseColor", c);
        mat.SetFloat("_Smoothness", 0.3f);
        MeshRenderer r = part.GetComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        return r;
    }

    // Scratch list for Colour.
    private static readonly List<MeshRenderer> Found = new();
}
