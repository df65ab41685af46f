/*
 * Moves the object each physics step along a sine path from its Awake position: back and forth
 * along movePath, or an ellipse with circleSidePath as the second axis. MovingPlatform derives the
 * velocity from the change in position.
 */
using UnityEngine;

/// <summary>
/// Simple platform movement. Uses velocity data from the MovingPlatform script.
/// </summary>
[RequireComponent(typeof(MovingPlatform))]
public class SimpleMove : MonoBehaviour
{
    private Transform tr;

    public bool startAtCenter = false;
    private Vector3 start = Vector3.zero;               // start position of platform
    public bool circleMove = false;
    public Vector3 movePath = Vector3.zero;       // max distance platform can move horizontally
    public Vector3 circleSidePath = Vector3.zero; // distance platform can move side to side
    public float speed = 1f;        // speed of movement
    public float offset = 0f;

    private void Awake()
    {
        tr = transform;

        start = tr.position;
    }

    private void FixedUpdate()
    {
        if (circleMove)
            tr.position = start + (movePath * Mathf.Sin((Time.time * speed) + offset)) + (circleSidePath * Mathf.Cos((Time.time * speed) + offset));
        else
        {
            // Centred motion swings between start - movePath and start + movePath. Otherwise 0.5 ×
            // (1 + sin) runs from 0 to 1, so the range is start to start + movePath.
            if (startAtCenter)
                tr.position = start + (movePath * Mathf.Sin((Time.time * speed) + offset));
            else
                tr.position = start + (movePath * 0.5f * (1f + Mathf.Sin((Time.time * speed) + offset)));
        }
    }

    private void OnDrawGizmos()
    {
        //draw visual path
        if (!circleMove)
        {
            Gizmos.color = Color.red;
            // Drawn from the current position, so in play mode the line moves with the platform.
            Gizmos.DrawLine(transform.position, transform.position + movePath);
        }

    }
}
