/*
 * Returns an object to the pose it had in Awake whenever its height drops below fallLimit, checked
 * every physics step. Any attached Rigidbody also has its motion cleared.
 */
using UnityEngine;

/// <summary>
/// Attached to an object a resets it back to its start position when it falls beneath the limit
/// </summary>
public class FallReset : MonoBehaviour
{
    private Transform tr;

    //start position
    private Vector3 startPos = Vector3.zero;
    private Quaternion startRot = Quaternion.identity;

    //y limit - resets when falling beneath this
    public float fallLimit;

    private void Awake()
    {
        tr = transform;

        //store position
        startPos = tr.position;
        // Captured once, so the respawn pose is wherever the object was when the component woke.
        startRot = tr.rotation;
    }

    private void FixedUpdate()
    {
        //reset
        if (tr.position.y < fallLimit)
        {
            tr.position = startPos;
            tr.rotation = startRot;

            //stop
            Rigidbody rb = GetComponent<Rigidbody>();
            // Without zeroing both velocities, the body would keep its fall speed and spin after
            // the teleport.
            if (rb != null)
            {
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
        }
    }
}
