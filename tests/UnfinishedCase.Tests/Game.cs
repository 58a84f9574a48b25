using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the game through the stand-in's loop, as the player program does, with a PlayerPrefs file of its own.
sealed class Game
{
    public const string SaveKey = "UnfinishedCase.Save.v4";
    public readonly string PrefsFile;

    public Game(string save = null, string prefsFile = null)
    {
        PrefsFile = prefsFile ?? Path.Combine(Path.GetTempPath(), "case-" + Guid.NewGuid() + ".json");
        // The save is stored as a string under "Strings", which is the shape the PlayerPrefs stub
        // serializes, so the game reads it back through GetString(SaveKey).
        if (save != null) File.WriteAllText(PrefsFile, new JsonObject { ["Strings"] = new JsonObject { [SaveKey] = save } }.ToJsonString());
        // This has to be set before Start, because the prefs stub takes the file path from the
        // variable when the loop starts.
        Environment.SetEnvironmentVariable("PLAYERPREFS_FILE", PrefsFile);
        PlayerLoop.Start(typeof(CaseBootstrap).Assembly);
        Frame();
    }

    /// <summary>
    /// Builds a version 4 save. When evidence is n, the items e1..en are all dated cycle 1; for
    /// example, evidence: 2 gives "Улика 1" and "Улика 2" with "Описание 1" and "Описание 2".
    /// </summary>
    public static string SaveOf(int cycle, int place, bool phone = false, bool crime = false, bool interrogation = false, bool ready = false, int evidence = 0, params string[] interactions)
    {
        return JsonSerializer.Serialize(new
        {
            version = 4, cycle, place, playerX = 0.5f, facingRight = true, phoneAnswered = phone, crimeComplete = crime, interrogationComplete = interrogation,
            cycleReadyToClose = ready, endingStarted = false, endingPage = 0, selectedSuspect = 0, interactions,
            evidence = Enumerable.Range(1, evidence).Select(i => new { id = "e" + i, title = "Улика " + i, description = "Описание " + i, cycle = 1 })
        });
    }

    public void Frame() { PlayerLoop.Frame(); }

    public void Wait(float seconds)
    {
        // The loop keeps going while i is below the ratio, so a fractional ratio rounds up: 30.2
        // steps run 31 frames, where Program's Math.Round would run 30.
        for (int i = 0; i < seconds / PlayerLoop.Step; i++) Frame();
    }

    public void Press(KeyCode key, int times = 1)
    {
        // Press and release both happen before the frame, yet the frame still sees the key go
        // down, because Input keeps it in its pressed set until BeginFrame.
        for (int i = 0; i < times; i++) { PlayerLoop.Press(key); PlayerLoop.Release(key); Frame(); }
    }

    public void Hold(KeyCode key, float seconds)
    {
        // The extra frame after the release lets the game see that the key is up.
        PlayerLoop.Press(key); Wait(seconds); PlayerLoop.Release(key); Frame();
    }

    public void Click(string text, int nth = 1)
    {
        Assert.True(PlayerLoop.Click(text, nth), "no button " + text);
        Frame();
    }

    // Walks until the prompt of the hotspot shows, then presses E on it.
    public void Use(KeyCode direction, string hotspot)
    {
        PlayerLoop.Press(direction);
        // The walk gives up after 400 frames, and the assert below then names the hotspot that was
        // never reached.
        for (int i = 0; i < 400 && !Shows("E — " + hotspot); i++) Frame();
        PlayerLoop.Release(direction);
        Assert.True(Shows("E — " + hotspot), hotspot);
        Press(KeyCode.E);
    }

    /// <summary>
    /// A dialogue is recognised by a drawn button whose text is empty.
    /// </summary>
    public bool InDialogue => PlayerLoop.Drawn.Any(d => d.Kind == "button" && d.Text == string.Empty);

    public void FinishDialogue()
    {
        // At most 20 lines are pressed through before the check fails.
        for (int i = 0; i < 20 && InDialogue; i++) Press(KeyCode.E);
        Assert.False(InDialogue);
    }

    public bool Shows(string text) { return PlayerLoop.Drawn.Any(d => d.Text == text); }

    public DrawnItem Button(string text) { return PlayerLoop.Drawn.Single(d => d.Kind == "button" && d.Text == text); }

    public bool Played(string clip) { return PlayerLoop.Sounds.Contains(clip); }

    public JsonNode Prefs => File.Exists(PrefsFile) ? JsonNode.Parse(File.ReadAllText(PrefsFile)) : new JsonObject();

    /// <summary>
    /// Returns null when the prefs file has no string under SaveKey; otherwise that string is
    /// parsed as JSON a second time.
    /// </summary>
    public JsonNode Save => Prefs["Strings"]?[SaveKey] is JsonNode save ? JsonNode.Parse(save.GetValue<string>()) : null;
}
