/*
 * Shows a short visual for an item a cart takes in: Play copies the item's visible meshes under a
 * new object, and Update moves that object toward the target while shrinking it, destroying it
 * when done.
 */
using UnityEngine;

namespace HostEssentials;

/// <summary>
/// A copy of an item's meshes that flies to the cart and shrinks away while
/// the cart takes the item in.
/// </summary>
internal sealed class AbsorbEffect : MonoBehaviour
{
    // Seconds the flight takes.
    private const float Duration = 0.4f;

    private Transform target;
    private Vector3 startPosition;
    private Vector3 startScale;
    private float progress;

    /// <summary>
    /// Builds the copy where the item stands and sends it to the target.
    /// </summary>
    internal static void Play(PhysGrabObject item, Transform target)
    {
        // The root has unit scale and no physics, so moving or scaling it carries every copied
        // part.
        var effect = new GameObject("HostEssentials Absorb")
        {
            transform = { position = item.transform.position, rotation = item.transform.rotation }
        };
        foreach (var filter in item.GetComponentsInChildren<MeshFilter>())
        {
            var renderer = filter.GetComponent<MeshRenderer>();
            // Disabled renderers and filters without a mesh are skipped; the copies share the
            // item's mesh and materials.
            if (!renderer || !renderer.enabled || !filter.sharedMesh)
                continue;
            var part = new GameObject("Part");
            part.transform.SetParent(effect.transform, false);
            part.transform.SetPositionAndRotation(filter.transform.position, filter.transform.rotation);
            // The parent has unit scale, so the part takes the mesh's world scale.
            part.transform.localScale = filter.transform.lossyScale;
            part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            part.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
        }
        var link = effect.AddComponent<AbsorbEffect>();
        link.target = target;
        link.startPosition = effect.transform.position;
        link.startScale = effect.transform.localScale;
    }

    private void Update()
    {
        // Progress grows by frame time over 0.4 seconds, and the effect ends early if the target
        // is destroyed.
        progress += Time.deltaTime / Duration;
        if (!target || progress >= 1f)
        {
            Destroy(gameObject);
            return;
        }
        // Easing in towards the cart.
        var t = progress * progress;
        // With t as progress squared, at progress 0.5 the copy is a quarter of the way there and
        // at 75% scale. It reads target.position every frame, so it follows a moving cart.
        transform.position = Vector3.Lerp(startPosition, target.position, t);
        transform.localScale = startScale * (1f - t);
    }
}
