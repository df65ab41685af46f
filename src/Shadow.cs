/*
 * Each physics step casts a ray straight down from target against groundMask, ignoring triggers.
 * The mesh is placed at the hit point, lifted by groundOffset and turned to face into the surface,
 * and hidden while nothing is below.
 */
using UnityEngine;

public class Shadow : MonoBehaviour
{
    private Transform tr;
    private MeshRenderer rend;
    public Transform target;
    public LayerMask groundMask;
    public float groundOffset = 0f;

    private void Awake()
    {
        tr = transform;

        rend = GetComponent<MeshRenderer>();
    }

    void FixedUpdate()
    {
        if (target == null)
            return;

        RaycastHit hit = new RaycastHit();
        if (Physics.Raycast(target.position, -Vector3.up, out hit, Mathf.Infinity, groundMask, QueryTriggerInteraction.Ignore))
        {
            // Changed only when the state flips.
            if (!rend.enabled)
                rend.enabled = true;
            tr.position = hit.point + Vector3.up * groundOffset;
            tr.rotation = Quaternion.LookRotation(-hit.normal, Vector3.right);
        }
        else if (rend.enabled)
        {
            rend.enabled = false;
        }
    }
}
