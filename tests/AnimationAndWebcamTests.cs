/*
 * Drives an Animation, a fidgeter, a watcher and a webcam component through the host's frames and
 * checks what each one plays, calls or opens. Each case starts from a new scene made in the
 * constructor. The helpers build a GameObject, add components, whose Awake runs at once under the
 * stub, and set their fields only afterwards.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class AnimationAndWebcamTests
{
    public AnimationAndWebcamTests()
    {
        Scene.New();
    }

    // An idle clip of one second and two fidgets of half a second; the clips that played, in turn.
    static List<string> Fidget(int chance)
    {
        GameObject character = new GameObject("character");
        Animation animation = character.AddComponent<Animation>();
        animation.AddClip("idle", 1f, true);
        animation.AddClip("wave", 0.5f, false);
        animation.AddClip("shrug", 0.5f, false);
        // The chance is set after AddComponent, so the fidgeter's Awake has already run without
        // it.
        character.AddComponent<CAnimationFidgeter>().m_fidgetChance = chance;

        List<string> played = new List<string>();
        // A clip is appended only when it differs from the last one recorded, so a clip that plays
        // over several frames appears once: idle, wave, idle gives three entries however many
        // frames each lasts.
        for (int frame = 0; frame < 40; ++frame)
        {
            Host.Frame();
            foreach (AnimationState state in animation)
            {
                if (animation.IsPlaying(state.name) && (played.Count == 0 || played[played.Count - 1] != state.name))
                {
                    played.Add(state.name);
                }
            }
        }
        return played;
    }

    [Fact]
    public void AFidgetPlaysAfterTheMainLoopOnlyAsOftenAsItsChance()
    {
        List<string> played = Fidget(100);
        Assert.Equal("idle", played[0]);
        // Either fidget may come; which one is not fixed.
        Assert.Contains(played[1], new[] { "wave", "shrug" });
        Assert.Equal("idle", played[2]);

        // With a chance of 0, nothing but the looping idle clip is seen in all 40 frames.
        Assert.Equal(new[] { "idle" }, Fidget(0));
    }

    [Fact]
    public void TheWatcherIsCalledOnlyWhileNothingPlays()
    {
        GameObject door = new GameObject("door");
        door.AddComponent<Animation>().AddClip("open", 0.25f, false);
        int calls = 0;
        door.AddComponent<CAnimationWatcher>().m_callback = () => calls++;

        // The test expects no call in the first three frames, which it takes as the quarter-second
        // clip's time, and one call in each of the next two.
        Scene.Frames(3);
        Assert.Equal(0, calls);
        Scene.Frames(2);
        Assert.Equal(2, calls);
    }

    static IdolWebcam Webcam(params WebCamDevice[] devices)
    {
        // The device list is static and outlives a scene, so each helper call sets it anew; with
        // no arguments it becomes empty.
        WebCamTexture.devices = devices;
        IdolWebcam webcam = new GameObject("webcam").AddComponent<IdolWebcam>();
        // The material is assigned after AddComponent, so the webcam's Awake runs without it;
        // Activate later puts the WebCamTexture into its mainTexture.
        webcam.m_webCamMaterial = new Material();
        return webcam;
    }

    [Fact]
    public void TheWebcamOpensTheFrontCameraElseTheLast()
    {
        // The front camera sits in the middle, not at the end, so it is chosen for facing, not for
        // position; with no front camera, the last device, back 2, is chosen.
        IdolWebcam webcam = Webcam(new WebCamDevice("back", false), new WebCamDevice("front", true), new WebCamDevice("back 2", false));
        Assert.True(webcam.WebcamAvailable());
        webcam.Activate();
        WebCamTexture texture = (WebCamTexture)webcam.m_webCamMaterial.mainTexture;
        Assert.Equal("front", texture.deviceName);
        Assert.True(texture.isPlaying);
        webcam.Deactivate();
        Assert.False(texture.isPlaying);

        webcam = Webcam(new WebCamDevice("back 1", false), new WebCamDevice("back 2", false));
        webcam.Activate();
        Assert.Equal("back 2", ((WebCamTexture)webcam.m_webCamMaterial.mainTexture).deviceName);

        Assert.False(Webcam().WebcamAvailable());
    }
}
