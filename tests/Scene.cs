// Loads the example's demo scene through its own builder and steps it with input frames.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Scene
{
    public static CharacterSimple Character { get { return DemoScene.character; } }
    public static Rigidbody Body { get { return DemoScene.character.rb; } }

    // Loads the demo scene as the example does
    public static void Load()
    {
        Program.Load();
    }

    // Loads the demo scene with a change made before it wakes, as another scene file could hold it
    public static void Load(System.Action change)
    {
        Engine.AddScene("Changed", () => { DemoScene.Build(); change(); });
        UnityEngine.SceneManagement.SceneManager.LoadScene("Changed");
    }

    // Holds the inputs, "Name" or "Name=value", for the given number of frames
    public static void Step(int frames, params string[] inputs)
    {
        Dictionary<string, float> input = new Dictionary<string, float>();
        foreach (string item in inputs)
        {
            string[] pair = item.Split('=');
            input[pair[0]] = pair.Length > 1 ? float.Parse(pair[1], CultureInfo.InvariantCulture) : 1f;
        }
        for (int i = 0; i < frames; i++)
            Engine.Frame(input);
    }

    // Puts the player somewhere above the level and lets it land
    public static void PlaceAndLand(Vector3 position)
    {
        DemoScene.player.transform.position = position;
        Step(60);
    }

    public static int Triggers(string name)
    {
        DemoScene.animator.triggers.TryGetValue(name, out int count);
        return count;
    }
}
