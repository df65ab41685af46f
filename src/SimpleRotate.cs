/*
 * Turns the object by speed degrees per second about rotAxis, in the chosen space, each physics
 * step; MovingPlatform reads the change as angular velocity.
 */
using UnityEngine;

/// <summary>
/// Rotates the object around an axis at a constant speed.
/// </summary>
[RequireComponent(typeof(MovingPlatform))]
public class SimpleRotate : MonoBehaviour
{
    private Transform tr;

    public Vector3 rotAxis = Vector3.up;
    public float speed = 1f;
    public Space space = Space.World;

    private void Awake()
    {
        tr = transform;
    }

    private void FixedUpdate()
    {
        tr.Rotate(rotAxis, speed * Time.fixedDeltaTime, space);
    }
}
