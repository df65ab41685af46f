/*
 * Static helpers over Unity's legacy Input manager. They shape the move stick, report named
 * buttons, choose camera input from the mouse or right stick, and turn a move vector into
 * camera-relative world space. No instance state is kept.
 */
using UnityEngine;

public class InputSimple : MonoBehaviour
{
    private static float inputDeadZone = 0.1f;
    private static float inputMax = 0.9f;

    public static Vector2 GetMoveInput()
    {
        Vector2 rawInput = new Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical"));

        // Below 0.1 the input is zeroed. Above it, magnitude is rescaled so 0.9 counts as full:
        // raw 0.45 gives 0.5, and raw 1.0 is capped at 0.9 and gives 1. The dead zone is not
        // subtracted, so a magnitude just over 0.1 gives about 0.11.
        if (rawInput.magnitude < inputDeadZone)
            rawInput = Vector2.zero;

        return rawInput.normalized * (Mathf.Min(rawInput.magnitude, inputMax) / inputMax);
    }

    public static bool GetJumpButton()
    {
        return Input.GetButton("Jump");
    }

    public static bool GetJumpButtonDown()
    {
        return Input.GetButtonDown("Jump");
    }

    public static bool GetDashButtonDown()
    {
        return Input.GetButtonDown("Dash");
    }

    public static bool GetGrappleButtonDown()
    {
        return Input.GetButtonDown("Grapple");
    }

    public static bool GetSpinButtonDown()
    {
        return Input.GetButtonDown("Spin");
    }

    public static bool GetCrouchButton()
    {
        return Input.GetButton("Crouch");
    }

    public static bool GetCrouchButtonDown()
    {
        return Input.GetButtonDown("Crouch");
    }

    public static bool GetCamResetButtonDown()
    {
        return Input.GetButtonDown("Camera Reset");
    }

    //this function returns either mouse or stick, whichever has the highest magnitude this frame. no analog stick deadzone (should be handled with Unity's input dead zone value)
    private static float cameraStickSensitivity = 2.0f;

    public static Vector2 GetCameraInput()
    {
        Vector2 mouseInp = new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
        Vector2 stickInp = new Vector2(Input.GetAxis("Right Stick X"), Input.GetAxis("Right Stick Y")) * cameraStickSensitivity;

        // Compared after the stick's ×2 sensitivity, so a stick at 0.5 ties a mouse delta of 1.
        // Ties return the mouse.
        if (stickInp.sqrMagnitude > mouseInp.sqrMagnitude)
            return stickInp;
        else
            return mouseInp;
    }

    public static Vector2 GetCameraInputStick()
    {
        return new Vector2(Input.GetAxis("Right Stick X"), Input.GetAxis("Right Stick Y")) * cameraStickSensitivity;
    }

    public static Vector2 GetCameraInputMouse()
    {
        return new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
    }

    public static float GetCameraZoomInputMouse()
    {
        return Input.GetAxis("Mouse ScrollWheel");
    }

    public static float GetCameraZoomInputGamepad()
    {
        // Combines the two axes so positive means zoom in.
        return Input.GetAxis("Zoom In") - Input.GetAxis("Zoom Out");
    }

    /// <summary>
    /// Converts a movement input direction from character to world space
    /// </summary>
    /// <param name="dir">Movement direction</param>
    /// <returns>Camera translated movement</returns>
    public static Vector3 CameraTransformInput(Vector3 dir)
    {
        // Returns zero movement when no camera is tagged main.
        if (Camera.main == null)
            return Vector3.zero;

        // Projecting the camera's forward onto the ground plane drops its pitch, so input (0, 0,
        // 1) means horizontally ahead of the camera.
        Quaternion camDir = Quaternion.LookRotation(Vector3.ProjectOnPlane(Camera.main.transform.forward, Vector3.up), Vector3.up);
        return camDir * dir;
    }
}
