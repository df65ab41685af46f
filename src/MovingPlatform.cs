/*
 * Measures a platform's linear and angular velocity every physics step so riders can inherit its
 * motion through GetPointVelocity. Movers such as SimpleMove and SimpleRotate only change the
 * transform, and the velocities come from the pose change since the previous step.
 */
using UnityEngine;

/// <summary>
/// Attached to any object which provides movement (incuding fans)
/// </summary>
public class MovingPlatform : MonoBehaviour
{
    private Transform tr;
    private Rigidbody rb;

    [System.NonSerialized]
    public Vector3 velocity = Vector3.zero;
    private Vector3 posPrev = Vector3.zero;
    [System.NonSerialized]
    public Vector3 angularVelocity = Vector3.zero;
    private Quaternion rotPrev = Quaternion.identity;

    private bool validRigidbody = false;

    private static float angularPull = 3.24f;

    //fixed timestep

    //order of execution - 
    //FIXEDUPDATE (movingplatform) -> FIXEDUPDATE (character) ->

    private void Awake()
    {
        tr = transform;

        rb = GetComponent<Rigidbody>();

        //provisional - a rigidbody can be used to provide force if it has an extra platform motor script on it

        posPrev = tr.position;
        // Seeding the previous pose here gives zero velocity on the first step instead of a jump
        // measured from the origin.
        rotPrev = tr.rotation;
    }

    private void FixedUpdate()
    {
        UpdateVelocities();

        //debug
        Debug.DrawRay(tr.position, this.velocity, Color.yellow);
        Debug.DrawRay(tr.position, angularVelocity, Color.cyan);
    }

    //velocities - either a rigidbody or the previous/current frame position/rotation
    private void UpdateVelocities()
    {
        if (validRigidbody)
        {
            velocity = rb.velocity;
            angularVelocity = rb.angularVelocity;
        }
        else
        {
            velocity = (tr.position - posPrev) / Time.fixedDeltaTime;
            Quaternion delta = Quaternion.Inverse(rotPrev) * tr.rotation;
            // The quaternion's vector part times w is about half the turn angle for small steps,
            // so this rate is about half the true one. The ×2 in GetPointVelocity doubles it back.
            angularVelocity = tr.TransformDirection((new Vector3(delta.x, delta.y, delta.z) * delta.w) / Time.fixedDeltaTime);

            posPrev = tr.position;
            rotPrev = tr.rotation;
        }
    }

    //gets the velocity of the platform at a specific point by accounting for centrifugal force
    public Vector3 GetPointVelocity(Vector3 point)
    {
        // Both branches add a pull from the point toward the platform's centre, scaled by
        // distance, |angularVelocity.y| raised to angularPull, and the fixed step.
        if (validRigidbody)
            return rb.GetPointVelocity(point) + ((tr.position - point).normalized * Mathf.Pow(Mathf.Abs(angularVelocity.y), angularPull) * Vector3.Distance(tr.position, point) * Time.fixedDeltaTime);
        else
            return velocity + (Vector3.Cross(angularVelocity, point - tr.position) * 2f) + ((tr.position - point).normalized * Mathf.Pow(Mathf.Abs(angularVelocity.y), angularPull) * Vector3.Distance(tr.position, point) * Time.fixedDeltaTime);
    }
}
