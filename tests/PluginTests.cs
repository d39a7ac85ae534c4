/*
 * Start writes the config, builds the plugin and calls Awake; Frames runs the camera's LateUpdate
 * with a chosen frame time and ragdoll control; Dispose calls OnDestroy. Each test checks where
 * the camera ends up, to pin down when the blend starts, how long it and the recovery take, and
 * when it freezes.
 */
using System;
using System.IO;
using System.Reflection;
using RagdollThirdPerson;
using UnityEngine;
using Xunit;

// Each test plays the host: BepInEx creates and wakes the plugin, the game runs camera frames.
// The plugin's blend state is static, so the tests stay in this one class and run one at a time.
public class PluginTests : IDisposable
{
    /// <summary>
    /// Third is the body Center raised by a default height of 1.4 and set 4 back along the +z look
    /// direction, as the config case with Height 2 and Distance 6 giving (0,3,-6) confirms.
    /// </summary>
    private static readonly Vector3 Game = new Vector3(0f, 1.6f, 0f), Third = new Vector3(0f, 2.4f, -4f);
    private readonly CharacterData _data = new CharacterData { lookDirection = new Vector3(0f, 0f, 1f) };
    private readonly MainCameraMovement _camera = new MainCameraMovement();
    private Plugin _plugin;

    public PluginTests()
    {
        // The stub config path is relative, so each test reads only the file it writes.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Character.localCharacter = new Character { data = _data, Center = new Vector3(0f, 1f, 0f) };
        // These fields are static and would otherwise carry one test's blend into the next.
        typeof(Plugin).GetField("Blend", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0f);
        typeof(Plugin).GetField("Recovering", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
    }

    private Vector3 Position => _camera.transform.position;

    /// <summary>
    /// The config must exist before new Plugin(), whose base constructor reads it; the returned
    /// text holds only what construction and Awake logged.
    /// </summary>
    private string Start(string config = "")
    {
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/com.ragdollthirdperson.camera.cfg", config);
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        _plugin = new Plugin();
        Call("Awake");
        Console.SetOut(console);
        return log.ToString();
    }

    private void Call(string name) =>
        typeof(Plugin).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_plugin, null);

    /// <summary>
    /// Control holds for every frame of the batch, and the default of 1 never starts a blend.
    /// </summary>
    private void Frames(int count, float dt, float control = 1f)
    {
        Time.unscaledDeltaTime = dt;
        _data.currentRagdollControll = control;
        for (int i = 0; i < count; i++) _camera.LateUpdate();
    }

    private static bool Near(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-6f;

    public void Dispose()
    {
        // Skipped after an explicit unload clears the field, so OnDestroy runs only once.
        if (_plugin != null) Call("OnDestroy");
    }

    [Fact]
    public void Load_logs_and_patches_the_camera()
    {
        Assert.Contains("[Info   :RagdollThirdPerson] RagdollThirdPerson v1.2.0 loaded.", Start());
        Frames(1, 0.05f, 0.2f);
        Assert.False(Near(Game, Position));
    }

    [Theory]
    [InlineData("[Camera]\nDistance = 6\n# higher\nHeight = 2\n", 3f, -6f)]
    [InlineData("[General]\nEnable = false\n", 1.6f, 0f)]
    public void Settings_come_from_the_config_file(string config, float y, float z)
    {
        Start(config);
        Frames(4, 0.05f, 0.2f);
        Assert.True(Near(new Vector3(0f, y, z), Position));
    }

    [Fact]
    public void Ragdoll_blends_in_about_0_18_s_to_third_person_aimed_at_the_body()
    {
        Start();
        Frames(1, 1f / 60f, 0.2f);
        // One 1/60 s frame moves the camera only part way; eleven frames, about 0.18 s, reach
        // Third.
        Assert.InRange(Position.z, -3.9f, -0.01f);
        Frames(10, 1f / 60f, 0.2f);
        Assert.True(Near(Third, Position));
        Assert.True(Near((new Vector3(0f, 1f, 0f) - Third).normalized, _camera.transform.forward));
    }

    [Fact]
    public void Getting_up_sweeps_from_the_last_pose_back_over_RecoverSeconds()
    {
        Start();
        Frames(4, 0.05f, 0.2f);
        Character.localCharacter.Center = new Vector3(5f, 1f, 0f);
        // Recovery starts from the last pose: with control back at 1 the camera stays at Third
        // even though the body moved.
        Frames(1, 0f);
        Assert.True(Near(Third, Position));
        // 0.5 s of recovery is not enough and 0.55 s is, which brackets the default
        // RecoverSeconds.
        Frames(10, 0.05f);
        Assert.False(Near(new Vector3(5f, 1.6f, 0f), Position));
        Frames(1, 0.05f);
        Assert.True(Near(new Vector3(5f, 1.6f, 0f), Position));
    }

    [Fact]
    public void Unload_gives_the_camera_back_to_the_game()
    {
        Start();
        Dispose();
        _plugin = null;
        Frames(1, 0.05f, 0.2f);
        Assert.True(Near(Game, Position));
    }

    [Fact]
    public void Threshold_is_strict_and_passedOut_only_keeps_a_blend_going()
    {
        Start();
        // Control 0.4 does not start a blend and passedOut alone does not either; after 0.2 starts
        // one, passedOut carries it on to Third at control 1.
        Frames(1, 0.05f, 0.4f);
        Assert.True(Near(Game, Position));
        _data.passedOut = true;
        Frames(1, 0.05f);
        Assert.True(Near(Game, Position));
        Frames(1, 0.05f, 0.2f);
        Frames(3, 0.05f);
        Assert.True(Near(Third, Position));
    }

    [Fact]
    public void Spectating_and_fully_passed_out_leave_the_camera_and_freeze_the_blend()
    {
        Start();
        Frames(1, 0.05f, 0.2f);
        Vector3 before = Position;
        _camera.isSpectating = true;
        Frames(1, 0.05f, 0.2f);
        Assert.True(Near(Game, Position));
        _camera.isSpectating = false;
        _data.fullyPassedOut = true;
        Frames(1, 0.05f, 0.2f);
        Assert.True(Near(Game, Position));
        _data.fullyPassedOut = false;
        // A zero-length frame shows the blend held where spectating found it.
        Frames(1, 0f, 0.2f);
        Assert.True(Near(before, Position));
    }

    [Fact]
    public void Zero_look_direction_keeps_the_camera_forward_as_facing()
    {
        Start();
        _data.lookDirection = default;
        Frames(4, 0.05f, 0.2f);
        Assert.True(Near(Third, Position));
    }

    [Fact]
    public void Long_frames_count_as_0_05_s_and_recovery_takes_at_least_that()
    {
        Start("[Camera]\nRecoverSeconds = 0\n");
        // A one-second frame counts as 0.05 s, so it moves only part way; with RecoverSeconds 0
        // recovery still takes 0.05 s, that is two 0.025 s frames.
        Frames(1, 1f, 0.2f);
        Assert.InRange(Position.z, -3.9f, -0.01f);
        Frames(3, 0.05f, 0.2f);
        Frames(1, 0.025f);
        Assert.False(Near(Game, Position));
        Frames(1, 0.025f);
        Assert.True(Near(Game, Position));
    }
}
