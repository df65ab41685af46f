/*
 * Orbits a camera around a target in physics steps. Mouse or stick input turns yaw and pitch
 * angles into a look direction, and the camera is placed behind the target along it at a smoothed
 * distance. Update samples mouse motion into lookInputMouse, and FixedUpdate consumes it later;
 * Update also handles the restart, quit, cursor-lock and reset buttons. ResetCam seeds an eased
 * blend of yaw, pitch and distance back to their start values, and FixedUpdate advances it while
 * resetProgress is non-negative. CollisionCheck sphere-casts between target and camera so
 * FixedUpdate can pull the distance in when geometry blocks the view.
 */
using UnityEngine;

public class CameraSimple : MonoBehaviour
{
  private Transform tr;
  public Transform target;
  public LayerMask colMask;

  /// <summary>
  /// Written each frame in Update as a per-second rate and read in FixedUpdate, so several physics
  /// steps may reuse one frame's sample.
  /// </summary>
  private Vector2 lookInputMouse = Vector2.zero;
  public float mouseSensitivity = 1f;
  public float stickSensitivity = 1f;
  public float zoomSpeedMouse = 1f;
  public float zoomSpeedGamepad = 1f;
  public float lookDist = 10f;
  /// <summary>
  /// Distance captured in Awake; resets blend lookDist back to it.
  /// </summary>
  private float startLookDist = 0f;
  public float minLookDist = 1f;
  /// <summary>
  /// Zoom input is clamped to minLookDistInput, while the final distance is clamped to minLookDist,
  /// so collision can pull the camera closer than zooming can.
  /// </summary>
  public float minLookDistInput = 1f;
  public float maxLookDist = 10f;
  /// <summary>
  /// Distance actually used to place the camera; it chases either lookDist or the collision
  /// distance.
  /// </summary>
  private float finalLookDist = 0f;
  public float distSmoothRate = 1f;

  public float lookSpeed = 1f;
  /// <summary>
  /// Multiplier from 0 to 1 on look speed. Mouse input sets it to 1 at once, while stick input
  /// ramps it up and down.
  /// </summary>
  private float lookRate = 0f;
  public float lookRateIncrease = 1f;
  public float lookRateDecrease = 1f;
  /// <summary>
  /// Yaw in radians, kept in [0, 2π); upLook is pitch in radians, clamped to [-maxDownLook,
  /// maxUpLook].
  /// </summary>
  private float flatLook = 0f;
  private float upLook = 0f;
  public float upLookStart = 0f;
  public float maxUpLook = 1.5393804f;
  public float maxDownLook = 1.5393804f;
  private Vector3 lookDir = Vector3.forward;

  private Vector3 smoothFollowPoint = Vector3.zero;
  public float smoothFollowRate = 1f;

  private bool colliding = false;
  private bool collidingSoft = false;
  public float colRadius = 1f;
  public float colRadiusSoft = 1f;
  public int circleCasts = 8;
  public int castCircles = 2;
  private RaycastHit colHitSphere = new RaycastHit();
  private Vector3 colPoint = Vector3.zero;

  public float groundHeightOffset = 0f;
  public float groundCheckDistance = 1f;
  public float heightOffsetSmoothRate = 1f;

  /// <summary>
  /// Runs from 0 to 1 during a reset, and -1 means no reset is running.
  /// </summary>
  private float resetProgress = 1f;
  public float resetRate = 1f;
  private float resetAngle = 0f;

  private float flatLookResetStart = 0f;
  private float upLookResetStart = 0f;
  private float lookDistResetStart = 0f;

  // Initialization
  private void Awake()
  {
    tr = transform;

    // Atan2(x, z) gives 0 for +Z and π/2 for +X, which matches the sin/cos order used to build
    // lookDir.
    flatLook = Mathf.Atan2(tr.forward.x, tr.forward.z);
    upLook = upLookStart;

    startLookDist = lookDist;
    finalLookDist = lookDist;

    // Set audio listener's update mode
    GetComponent<AudioListener>().velocityUpdateMode = AudioVelocityUpdateMode.Fixed;

    // Set target
    if(target != null)
    {
      smoothFollowPoint = target.position;
      ResetCam();
    }
  }

  // Physics updates
  private void FixedUpdate()
  {
    // Return if no target found
    if(target == null) return;

    // Get zoom input
    float mouseZoomInput = InputSimple.GetCameraZoomInputMouse();
    float gamepadZoomInput = InputSimple.GetCameraZoomInputGamepad();

    float zoomInput;

    // The device with the larger magnitude wins, scaled by its own speed. For example, a mouse at
    // 0.2 and a gamepad at -0.5 give -0.5 × zoomSpeedGamepad.
    if(Mathf.Abs(gamepadZoomInput) > Mathf.Abs(mouseZoomInput)) zoomInput = gamepadZoomInput * zoomSpeedGamepad;
    else                                                        zoomInput = mouseZoomInput * zoomSpeedMouse;

    // Adjust look dist with input
    lookDist = Mathf.Clamp(lookDist - zoomInput * Time.fixedDeltaTime, minLookDistInput, maxLookDist);

    // Get final look input if gamepad stick is larger input
    Vector2 finalLookInput = Vector2.zero;
    // FixedUpdate runs fewer times per real second at a low timeScale, so dividing by it (floored
    // at 0.01) keeps stick turning at real-time speed. A timeScale of 0.5 doubles the input.
    Vector2 lookInputStick = InputSimple.GetCameraInputStick() * stickSensitivity / Mathf.Max(0.01f, Time.timeScale);

    // Mouse input wins when it is larger and skips the ramp.
    if(lookInputMouse.sqrMagnitude > lookInputStick.sqrMagnitude)
    {
      finalLookInput = lookInputMouse;

      lookRate = 1f;
    }
    else
    {
      finalLookInput = lookInputStick;

      // The stick ramps lookRate up while held and down when released. With lookRateIncrease 2,
      // full rate is reached after 0.5 s.
      if(finalLookInput.sqrMagnitude > 0.001f) lookRate = Mathf.Min(1f, lookRate + lookRateIncrease * Time.fixedDeltaTime);
      else                                     lookRate = Mathf.Max(0f, lookRate - lookRateDecrease * Time.fixedDeltaTime);
    }

    // Adjust to reset progress
    if(resetProgress >= 0f)
    {
      // The step after progress reaches 1 snaps to the exact start values and sets -1, which hands
      // control back to input.
      if(resetProgress >= 1f)
      {
        resetProgress = -1f;
        flatLook = resetAngle;
        upLook = upLookStart;
        lookDist = startLookDist;
      }
      else
      {
        resetProgress = Mathf.Clamp01(resetProgress + resetRate * Time.fixedDeltaTime);

        float resetProgressSmoothed;

        // Ease-in-out curve: 0.25 maps to 0.125, 0.5 to 0.5 and 0.75 to 0.875, so the blend starts
        // and ends slowly.
        if(resetProgress < 0.5f)
          resetProgressSmoothed = 2f * Mathf.Pow(resetProgress, 2);
        else
          resetProgressSmoothed = 1f - 2f * Mathf.Pow(1f - resetProgress, 2);

        flatLook = Mathf.Lerp(flatLookResetStart, resetAngle, resetProgressSmoothed);
        upLook = Mathf.Lerp(upLookResetStart, upLookStart, resetProgressSmoothed);
        lookDist = Mathf.Lerp(lookDistResetStart, startLookDist, resetProgressSmoothed);
      }
    }
    else
    {
      // Get look angles from input
      flatLook = Mathf.Repeat(flatLook + finalLookInput.x * lookSpeed * lookRate * Mathf.Deg2Rad * Time.fixedDeltaTime, Mathf.PI * 2f);
      // Look input is applied only when no reset is running.
      upLook = Mathf.Clamp(upLook + finalLookInput.y * lookSpeed * lookRate * Mathf.Deg2Rad * Time.fixedDeltaTime, -maxDownLook, maxUpLook);
    }

    // Get look direction
    float upDotScale = Mathf.Cos(upLook);

    // Converts the angles to a unit vector; cos(pitch) shrinks the horizontal part. Yaw 0 and
    // pitch 0 give (0, 0, 1).
    lookDir.Set(Mathf.Sin(flatLook) * upDotScale, Mathf.Sin(upLook), Mathf.Cos(flatLook) * upDotScale);

    tr.rotation = Quaternion.LookRotation(lookDir);

    // Check for collision
    CollisionCheck();

    // colPoint keeps its last hit when nothing is hit this step, but it is only used below when a
    // collision flag is set.
    float castDist = Mathf.Min(Vector3.Distance(target.position, colPoint), lookDist);

    if(colliding)
    {
      // A hard collision snaps the camera in immediately when it is closer and eases it back out
      // when farther, so it does not linger behind the blocking geometry.
      if(castDist < finalLookDist)
        finalLookDist = Mathf.Clamp(castDist, minLookDist, maxLookDist);
      else
        finalLookDist = Mathf.Lerp(finalLookDist, Mathf.Clamp(castDist, minLookDist, maxLookDist), distSmoothRate * Time.fixedDeltaTime);
    }
    else if(collidingSoft)
    {
      // A soft collision eases the distance both ways.
      finalLookDist = Mathf.Lerp(finalLookDist, Mathf.Clamp(castDist, minLookDist, maxLookDist), distSmoothRate * Time.fixedDeltaTime);
    }
    else
    {
      // With no hit, the distance eases back towards the zoom distance.
      finalLookDist = Mathf.Lerp(finalLookDist, Mathf.Clamp(lookDist, minLookDist, maxLookDist), distSmoothRate * Time.fixedDeltaTime);
    }

    // Smooth follow target
    smoothFollowPoint = Vector3.Lerp(smoothFollowPoint, target.position, smoothFollowRate * Time.fixedDeltaTime);

    // Set position
    tr.position = new Vector3(target.position.x, smoothFollowPoint.y, target.position.z) - lookDir * finalLookDist;
  }

  private void Update()
  {
    // The mouse delta is divided by deltaTime to get a per-second rate, so FixedUpdate's multiply
    // by fixedDeltaTime gives a turn per step that does not depend on frame rate.
    lookInputMouse = InputSimple.GetCameraInputMouse() * mouseSensitivity / Time.deltaTime;

    // Reload scene
    if(Input.GetButtonDown("Restart"))
    {
      UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }

    // Exit game
    if(Input.GetKeyDown(KeyCode.Escape))
    {
      Cursor.visible = true;
      Cursor.lockState = CursorLockMode.None;
      Application.Quit();
    }

    // Update lock state
    if(Input.GetMouseButtonDown(0))
    {
      // The cursor is only locked in a built player.
      if(!Application.isEditor)
      {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
      }
    }

    // Reset
    if(InputSimple.GetCamResetButtonDown() && target != null)
    {
      ResetCam();
    }
  }

  /// <summary>
  /// Needs a non-null target. It records where the blend starts; FixedUpdate then eases from these
  /// values to the start values.
  /// </summary>
  private void ResetCam()
  {
    resetProgress = 0f;
    resetAngle = Mathf.Atan2(target.forward.x, target.forward.z);

    // Shifts the start angle one turn towards the target when the shortest way round crosses the
    // wrap, e.g. yaw 6.0 rad to target 0.5 becomes -0.28 to 0.5, and -3.0 to 3.0 becomes 3.28.
    if(Mathf.Abs(flatLook - resetAngle) > Mathf.PI)
    {
      flatLookResetStart = flatLook - Mathf.Sign(flatLook - resetAngle) * Mathf.PI * 2f;
    }
    else
    {
      flatLookResetStart = flatLook;
    }

    upLookResetStart = upLook;
    lookDistResetStart = lookDist;
  }

  /// <summary>
  /// When the outward cast hits, sets colliding if the return cast from the camera does not hit and
  /// collidingSoft if it does, with colPoint at the outward hit; otherwise colPoint is left unchanged.
  /// </summary>
  private void CollisionCheck()
  {
    // The hit and the flags are cleared on every call so that results from the previous step do
    // not carry over.
    colHitSphere = new RaycastHit();
    RaycastHit backCast = new RaycastHit();

    colliding = false;
    collidingSoft = false;

    // The camera has been rotated but not yet moved this step, so the casts use its previous
    // position.
    Vector3 castDir = (tr.position - target.position).normalized;
    Vector3 castPoint = Vector3.zero;

    // Cast from the target towards the camera and back again
    if(Physics.SphereCast(target.position, colRadius, castDir, out colHitSphere, lookDist, colMask.value, QueryTriggerInteraction.Ignore))
    {
      // Hitting geometry on the way back too means it stands between camera and target with the
      // camera sphere clear of it; that case eases the camera in (collidingSoft).
      bool hitBack = Physics.SphereCast(tr.position, colRadius, -castDir, out backCast, Vector3.Distance(tr.position, target.position), colMask.value, QueryTriggerInteraction.Ignore);

      Debug.DrawRay(target.position, castDir * lookDist, Color.black);
      Debug.DrawRay(target.position + castDir * colHitSphere.distance, -castDir * colHitSphere.distance, Color.red);
      Debug.DrawLine(tr.position, backCast.point, Color.green);

      castPoint = colHitSphere.point;
      colliding = !hitBack;
      collidingSoft = hitBack;
    }

    if(colliding || collidingSoft)
    {
      colPoint = castPoint;

      Debug.DrawLine(tr.position, colPoint, Color.yellow);
    }
  }

  /// <summary>
  /// Can run in the editor before Awake has set tr, hence the fallback.
  /// </summary>
  private void OnDrawGizmos()
  {
    if(tr == null) tr = transform;

    // Current circle cast
    Gizmos.color = new Color(0f, 0f, 1f, 0.5f);
    Gizmos.DrawWireSphere(tr.position, colRadius);

    //Soft circles
    Gizmos.color = new Color(0f, 1f, 0f, 0.5f);
    Gizmos.DrawWireSphere(tr.position, colRadiusSoft);
  }
}
