/*
 * Creates one sphere body that shows one of two PNG face textures embedded in the assembly, and
 * swaps between them. SpawnInShip builds the sphere with an unlit material, loads both textures,
 * shows the happy face and stores the component in the static Instance. Later calls only move that
 * existing body. SetFace swaps the texture; for the mad face it also starts a coroutine that
 * restores the happy face after ten seconds, and keeps it in _revertRoutine so a later SetFace can
 * cancel it.
 */
using System.IO;
using System.Reflection;
using System.Collections;
using UnityEngine;

namespace Verity.Entity;

/// <summary>
/// Simple primitive that shows swappable Verity face textures.
/// </summary>
public class VerityEntity : MonoBehaviour
{
    /// <summary>
    /// Set only after the body is fully built. SpawnInShip returns it instead of creating a second
    /// sphere.
    /// </summary>
    public static VerityEntity Instance { get; private set; }

    private MeshRenderer _bodyRenderer;
    private Texture2D _happyTex;
    private Texture2D _madTex;
    private Coroutine _revertRoutine;

    /// <summary>
    /// Creates the body in the ship and wires the instance.
    /// </summary>
    public static VerityEntity SpawnInShip(Transform anchor, Vector3 localOffset)
    {
        if (Instance != null)
        {
            if (anchor != null)
            {
                Instance.transform.SetParent(anchor, false);
                // On reuse the existing body is reparented. Passing Vector3.zero selects the
                // built-in default offset, and with a null anchor the body stays where it is.
                Instance.transform.localPosition = localOffset == Vector3.zero
                    ? new Vector3(2.65f, 2.25f, -4.55f)
                    : localOffset;
            }
            return Instance;
        }

        var bodyGo = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        bodyGo.name = "VerityBody";
        bodyGo.transform.localScale = Vector3.one * 1.2f;

        var renderer = bodyGo.GetComponent<MeshRenderer>();
        // Use HDRP/Unlit
        var mat = new Material(Shader.Find("HDRP/Unlit"));
        Vector2 scale = new Vector2(2f, 2f);
        Vector2 offset = new Vector2(-0.5f, -0.5f);
        // Texture coordinates become 2u − 0.5, so only the middle half of the sphere's UV range
        // shows the face. For example, u = 0.25 maps to 0 and u = 0.75 maps to 1, while u = 0
        // gives −0.5, which clamp mode turns into the edge pixel.
        mat.mainTextureScale  = scale;
        mat.mainTextureOffset = offset;
        if (mat.HasProperty("_BaseColorMap_ST"))
        {
            // HDRP reads tiling and offset from this vector as (scaleX, scaleY, offsetX, offsetY),
            // which here is (2, 2, −0.5, −0.5).
            mat.SetVector("_BaseColorMap_ST", new Vector4(scale.x, scale.y, offset.x, offset.y));
        }
        renderer.material = mat;

        var collider = bodyGo.GetComponent<Collider>();
        // The sphere primitive comes with a collider, and removing it leaves the body without
        // collision.
        if (collider != null) Object.DestroyImmediate(collider);

        var entity = bodyGo.AddComponent<VerityEntity>();
        entity._bodyRenderer = renderer;
        // Textures must be loaded before SetFace, which reads both fields.
        entity.LoadFaceTextures();
        entity.SetFace(VerityFaceState.Happy);

        if (anchor != null)
        {
            bodyGo.transform.SetParent(anchor, false);
            bodyGo.transform.localPosition = localOffset == Vector3.zero
                ? new Vector3(2.65f, 2.25f, -4.55f)
                : localOffset;
        }
        else
        {
            bodyGo.transform.position = Vector3.zero;
        }

        // Rotate so it faces INTO the ship (+X direction)
        bodyGo.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);

        Instance = entity;
        return entity;
    }

    private void LoadFaceTextures()
    {
        _happyTex = LoadEmbeddedPng("Verity.Resources.face_happy.png");
        _madTex   = LoadEmbeddedPng("Verity.Resources.face_mad.png");
    }

    private static Texture2D LoadEmbeddedPng(string resourceName)
    {
        using var stream = Assembly.GetExecutingAssembly()
                                   .GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            VerityPlugin.Log.LogError($"[Verity] Missing embedded resource {resourceName}");
            // Falls back to the shared white texture so the material still gets a valid texture
            // when the resource is absent.
            return Texture2D.whiteTexture;
        }
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        // Use RGBA32 — no compression — so PNG alpha channel is preserved for transparency
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        // LoadImage resizes the 2×2 placeholder to the PNG's own dimensions.
        ImageConversion.LoadImage(tex, ms.ToArray());
        tex.wrapMode   = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        return tex;
    }

    /// <summary>Applies the face texture for the given state.</summary>
    public void SetFace(VerityFaceState state)
    {
        // Cancels any pending revert so an earlier mad timer cannot overwrite this face. Calling
        // Mad again restarts the full ten seconds.
        if (_revertRoutine != null) StopCoroutine(_revertRoutine);

        Texture2D tex = state == VerityFaceState.Mad ? _madTex : _happyTex;
        _bodyRenderer.material.mainTexture = tex;
        if (_bodyRenderer.material.HasProperty("_BaseColorMap"))
            _bodyRenderer.material.SetTexture("_BaseColorMap", tex);

        // Mad lasts 10 seconds then reverts to happy
        if (state == VerityFaceState.Mad)
            _revertRoutine = StartCoroutine(RevertToHappyAfterDelay(10f));
    }

    private IEnumerator RevertToHappyAfterDelay(float seconds)
    {
        // WaitForSeconds counts scaled game time.
        yield return new WaitForSeconds(seconds);
        Texture2D tex = _happyTex;
        _bodyRenderer.material.mainTexture = tex;
        if (_bodyRenderer.material.HasProperty("_BaseColorMap"))
            _bodyRenderer.material.SetTexture("_BaseColorMap", tex);
        _revertRoutine = null;
    }
}
