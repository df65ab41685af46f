/*
 * Builds the demo scene in code, as a scene file would hold it: the level, the moving platforms,
 * the player with its detached model, hair and blade, the orbit camera and the blob shadow. The
 * parts are kept here for the host to print.
 */
using UnityEngine;
using UnityEngine.Events;

public static class DemoScene
{
    public const int LevelLayer = 8, PlayerLayer = 9;

    public static GameObject player;
    public static CharacterSimple character;
    public static CharacterAnimation characterAnimation;
    public static HairControl hair;
    public static Animator animator;
    public static Transform model, blade;
    public static CameraSimple cameraSimple;
    public static Shadow shadow;
    public static Rigidbody groundBody;
    public static SimpleMove lineMove, circleMove;
    public static SimpleRotate rotate;

    static GameObject Box(string name, Vector3 position, Vector3 size)
    {
        GameObject box = new GameObject(name);
        box.layer = LevelLayer;
        box.transform.position = position;
        box.AddComponent<BoxCollider>().size = size;
        return box;
    }

    static Transform Part(string name, Transform parent, Vector3 position)
    {
        Transform part = new GameObject(name).transform;
        part.parent = parent;
        part.position = position;
        return part;
    }

    public static void Build()
    {
        // Level: the ground's top is at y = 0
        Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(50f, 1f, 50f));
        Box("Wall", new Vector3(10f, 10f, 0f), new Vector3(1f, 20f, 30f));

        // A 15 degree ramp rising towards +z from the ground at z = 12
        Box("Ramp", new Vector3(0f, 0.81f, 16.8f), new Vector3(6f, 1f, 10f)).transform.rotation = Quaternion.AngleAxis(-15f, Vector3.right);

        lineMove = Box("LinePlatform", new Vector3(-8f, 0f, -10f), new Vector3(3f, 0.2f, 3f)).AddComponent<SimpleMove>();
        lineMove.movePath = new Vector3(0f, 0f, 4f);

        circleMove = Box("EllipsePlatform", new Vector3(-8f, 0f, 10f), new Vector3(3f, 0.2f, 3f)).AddComponent<SimpleMove>();
        circleMove.circleMove = true;
        circleMove.movePath = new Vector3(3f, 0f, 0f);
        circleMove.circleSidePath = new Vector3(0f, 0f, 2f);

        rotate = Box("TurningPlatform", new Vector3(-8f, 0f, 0f), new Vector3(4f, 0.2f, 4f)).AddComponent<SimpleRotate>();
        // One degree a second would not show in a short ride
        rotate.speed = 30f;

        groundBody = Box("FloatingBlock", new Vector3(-2f, 0f, -14f), new Vector3(3f, 0.2f, 3f)).AddComponent<Rigidbody>();
        groundBody.mass = 1000f;
        groundBody.useGravity = false;

        // Player, after the platforms so that their velocities are measured first
        player = new GameObject("Player");
        player.layer = PlayerLayer;
        player.transform.position = new Vector3(0f, 2f, 0f);
        Rigidbody body = player.AddComponent<Rigidbody>();
        body.mass = 50f;
        player.AddComponent<SphereCollider>().radius = 0.4f;
        SphereCollider crouchCol = player.AddComponent<SphereCollider>();
        crouchCol.radius = 0.3f;
        crouchCol.center = new Vector3(0f, -0.1f, 0f);
        crouchCol.enabled = false;

        // Model: a blank placeholder of transforms, its local z up as the spin expects
        Transform holder = Part("CharacterHolder", player.transform, new Vector3(0f, 2f, 0f));
        model = Part("Model", holder, new Vector3(0f, 2f, 0f));
        model.rotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);
        animator = model.gameObject.AddComponent<Animator>();
        Transform footL = Part("FootL", model, new Vector3(-0.15f, 1.2f, 0f));
        Transform footR = Part("FootR", model, new Vector3(0.15f, 1.2f, 0f));
        Transform handL = Part("HandL", model, new Vector3(-0.35f, 2.1f, 0f));
        Transform handR = Part("HandR", model, new Vector3(0.35f, 2.1f, 0f));
        blade = Part("Blade", handR, new Vector3(0.85f, 2.1f, 0f));

        // Hair: a chain hanging from a root at the back of the head, each bone along its local -x
        Transform hairRoot = Part("HairRoot", model, new Vector3(0f, 2.6f, -0.1f));
        HairSegment[] segments = new HairSegment[5];
        Transform link = hairRoot;
        for (int i = 0; i < segments.Length; i++)
        {
            link = Part("Hair" + i, link, new Vector3(0f, 2.6f - 0.15f * i, -0.15f));
            link.rotation = Quaternion.LookRotation(Vector3.forward, Vector3.left);
            segments[i] = new HairSegment { transform = link };
        }

        Transform grapple = new GameObject("Grapple").transform;

        character = player.AddComponent<CharacterSimple>();
        character.crouchCol = crouchCol;
        character.groundCheckMask = 1 << LevelLayer;
        character.wallCheckMask = 1 << LevelLayer;
        character.grapple = grapple;

        characterAnimation = player.AddComponent<CharacterAnimation>();
        characterAnimation.characterHolder = holder;
        characterAnimation.footAnchors = new[] { footL, footR };
        characterAnimation.handAnchors = new[] { handL, handR };

        hair = player.AddComponent<HairControl>();
        hair.characterHolder = holder;
        hair.hand = handR;
        hair.blade = blade;
        hair.hairSegments = segments;

        player.AddComponent<FallReset>().fallLimit = -10f;

        // The events, joined as the scene joins them
        character.jumpEvent = new UnityEvent();
        character.jumpEvent.AddListener(characterAnimation.TriggerJump);
        character.LandEvent.AddListener(characterAnimation.TriggerLand);
        character.dashEvent = new UnityEvent();
        character.dashEvent.AddListener(characterAnimation.StartDash);
        character.spinEvent = new UnityEvent();
        character.spinEvent.AddListener(characterAnimation.StartSpin);
        character.grappleLaunchEvent = new UnityEvent();
        character.grappleLaunchEvent.AddListener(characterAnimation.StartGrapple);

        GameObject cameraObject = new GameObject("Main Camera");
        cameraObject.transform.position = new Vector3(0f, 2f, -10f);
        cameraObject.AddComponent<Camera>();
        cameraObject.AddComponent<AudioListener>();
        cameraSimple = cameraObject.AddComponent<CameraSimple>();
        cameraSimple.target = player.transform;
        cameraSimple.colMask = 1 << LevelLayer;
        // Degrees a second for each unit of look input; the default 1 barely turns
        cameraSimple.lookSpeed = 50f;
        // The default 1 reaches the ground from the player's height of about 0.7
        cameraSimple.colRadius = 0.5f;

        GameObject shadowObject = new GameObject("Shadow");
        shadowObject.AddComponent<MeshRenderer>();
        shadow = shadowObject.AddComponent<Shadow>();
        shadow.target = player.transform;
        shadow.groundMask = 1 << LevelLayer;
    }
}
