/*
 * Runs a complete 2D detective game inside one MonoBehaviour. Update reads the keyboard and
 * advances timers, and OnGUI redraws the title menu, world, HUD and modal windows every frame in a
 * fixed 1920×1080 design space. Story progress lives in plain fields: the current cycle and place,
 * per-cycle flags, and a set of interaction keys such as "body_c2". Hotspot actions write these
 * and the completion checks read them. Dialogue is a queue of lines with one callback run after
 * the last line, which lets actions add evidence, glitches and saves once the player has read the
 * text. Progress goes to PlayerPrefs as JSON, and scene changes run through a coroutine that locks
 * input during a fade.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>2D-детектив-хоррор о незавершённом деле, повторяющемся дне и признании.</summary>
public sealed class CaseGame : MonoBehaviour
{
    /// <summary>
    /// Flat snapshot that SaveGame fills and LoadGame reads back through JsonUtility. The
    /// interaction set becomes a List and the place becomes its enum integer, because JsonUtility
    /// serializes public fields of [Serializable] classes and does not handle HashSet. LoadGame
    /// rejects any version other than 4, and that rejection deletes the stored slot.
    /// </summary>
    [Serializable] sealed class SaveData
    {
        /// <summary>
        /// playerX is the normalized 0..1 position. cycle and place are clamped on load, so
        /// out-of-range stored values cannot select a missing cycle or scene.
        /// </summary>
        public int version = 4; public int cycle; public int place; public float playerX; public bool facingRight;
        public bool phoneAnswered; public bool crimeComplete; public bool interrogationComplete;
        public bool cycleReadyToClose; public bool endingStarted; public int endingPage;
        /// <summary>
        /// interactions holds keys like "glass_c3". Order is irrelevant because they are reloaded
        /// into a set, and empty strings are dropped on load.
        /// </summary>
        public int selectedSuspect; public List<string> interactions = new List<string>(); public List<EvidenceSaveData> evidence = new List<EvidenceSaveData>();
    }

    /// <summary>
    /// Serializable mirror of Evidence. LoadGame skips entries with a null or empty id and replaces
    /// a null title or description with an empty string.
    /// </summary>
    [Serializable] sealed class EvidenceSaveData { public string id; public string title; public string description; public int cycle; }

    /// <summary>
    /// Saves store this enum as an int and LoadGame clamps it to 0..3, so reordering or inserting
    /// members would remap existing saves to different scenes.
    /// </summary>
    enum Place { Office, CrimeScene, Interrogation, Ending }
    /// <summary>
    /// An empty Speaker is drawn as "...", and a null Portrait lets the text start further left in
    /// the dialogue box.
    /// </summary>
    sealed class DialogueLine
    {
        public string Speaker; public string Text; public Texture2D Portrait;
        public DialogueLine(string speaker, string text, Texture2D portrait = null) { Speaker = speaker; Text = text; Portrait = portrait; }
    }
    /// <summary>
    /// X is a normalized 0..1 position compared directly with playerX. GetHotspots builds new
    /// instances on every call, so a Hotspot is only compared by reference within one frame's list.
    /// </summary>
    sealed class Hotspot
    {
        public string Id; public float X; public string Label; public Action Action;
        public Hotspot(string id, float x, string label, Action action) { Id = id; X = x; Label = label; Action = action; }
    }
    /// <summary>
    /// Cycle records the memory in which the item was found. The list row and the detail view
    /// display it.
    /// </summary>
    sealed class Evidence
    {
        public string Id; public string Title; public string Description; public int Cycle;
        public Evidence(string id, string title, string description, int cycle) { Id = id; Title = title; Description = description; Cycle = cycle; }
    }

    /// <summary>
    /// All GUI rectangles are authored in this 1920×1080 space. OnGUI scales it uniformly and
    /// centres it, so the UI never stretches.
    /// </summary>
    const float DesignWidth = 1920f;
    const float DesignHeight = 1080f;
    /// <summary>
    /// Cycles run from 1 to 4. Before the final cycle, finalizing the dossier always advances the
    /// cycle. In the final cycle it either ends the game or reopens the dossier.
    /// </summary>
    const int FinalCycle = 4;
    /// <summary>
    /// This is the only save slot. HasSaveGame, DeleteSaveGame, SaveGame and LoadGame all address
    /// this key, while the settings keys below are never deleted with it.
    /// </summary>
    const string SaveKey = "UnfinishedCase.Save.v4";
    const string MusicVolumeKey = "UnfinishedCase.Settings.Music";
    const string SfxVolumeKey = "UnfinishedCase.Settings.Sfx";
    const string HorrorIntensityKey = "UnfinishedCase.Settings.Horror";
    const string FullscreenKey = "UnfinishedCase.Settings.Fullscreen";
    const string TextScaleKey = "UnfinishedCase.Settings.TextScale";
    const string WindowSizeKey = "UnfinishedCase.Settings.WindowSize";

    /// <summary>
    /// Runtime story state. StartNewGame resets it, LoadGame restores it, and most of it is copied
    /// into SaveData.
    /// </summary>
    Place place = Place.Office;
    int cycle = 1;
    /// <summary>
    /// Normalized 0..1 horizontal position. DrawPlayer maps it to screen x, and GetNearestHotspot
    /// compares it with hotspot X values.
    /// </summary>
    float playerX = 0.19f;
    bool facingRight = true;
    /// <summary>
    /// Starts true, so the first frame shows the menu. While set, Update handles only Escape and
    /// OnGUI draws only the title screen.
    /// </summary>
    bool titleScreen = true;
    bool controlsScreen;
    bool confirmNewGame;
    /// <summary>
    /// These two "FromPause" flags only change the label of the back button. Closing either screen
    /// reveals the pause panel again because paused stays set.
    /// </summary>
    bool controlsOpenedFromPause;
    bool settingsScreen;
    bool settingsOpenedFromPause;
    bool paused;
    bool dialogueOpen;
    /// <summary>
    /// Index into dialogue. DrawDialogue ignores out-of-range values, and AdvanceDialogue resets it
    /// to 0 after the last line.
    /// </summary>
    int dialogueIndex;
    readonly List<DialogueLine> dialogue = new List<DialogueLine>();
    /// <summary>
    /// Keys are a hotspot id plus "_c" plus the cycle number, so each cycle's visits are tracked
    /// separately and earlier cycles' keys never satisfy later completion checks.
    /// </summary>
    readonly HashSet<string> interactions = new HashSet<string>();
    /// <summary>
    /// Deduplicates evidence by id across all cycles. The evidence list beside it keeps discovery
    /// order for display and indexing.
    /// </summary>
    readonly HashSet<string> foundEvidenceIds = new HashSet<string>();
    readonly List<Evidence> evidence = new List<Evidence>();
    /// <summary>
    /// Callback taken from ShowDialogue. AdvanceDialogue clears it before invoking it, so the
    /// callback can safely open a new dialogue.
    /// </summary>
    Action dialogueFinished;
    bool caseFileOpen;
    bool evidenceDetailOpen;
    int evidenceDetailIndex;
    /// <summary>
    /// These four flags are per-cycle progress. ResetCycleFlags clears them at each new cycle and
    /// the dossier's continue button requires all four.
    /// </summary>
    bool phoneAnswered;
    bool crimeComplete;
    bool interrogationComplete;
    bool cycleReadyToClose;
    /// <summary>
    /// True while ChangePlaceRoutine runs. It blocks movement, HUD buttons, saving and a second
    /// transition.
    /// </summary>
    bool transitionLocked;
    bool endingStarted;
    /// <summary>
    /// Ending page 0..8. Pressing interact on page 8 returns to the title screen.
    /// </summary>
    int endingPage;
    /// <summary>
    /// Index into the dossier's suspect buttons (0..2). Fewer buttons are shown in early cycles.
    /// </summary>
    int selectedSuspect;
    /// <summary>
    /// Normalized units per second. At 0.33 the player crosses the whole 0..1 range in about three
    /// seconds.
    /// </summary>
    float moveSpeed = 0.33f;
    float stepTimer;
    /// <summary>
    /// The toast shows for 2.8 s and fades during its last ~0.55 s, because its alpha is timer ×
    /// 1.8 clamped to 1.
    /// </summary>
    float toastTimer;
    string toastText = string.Empty;
    string pauseMessage = string.Empty;
    /// <summary>
    /// Countdown for the message shown on the pause panel instead of a toast. Update decrements it
    /// even while paused.
    /// </summary>
    float pauseMessageTimer;

    // Settings persist independently from save-slot data.
    float musicVolume = 0.65f;
    /// <summary>
    /// These defaults match those passed to PlayerPrefs in LoadSettings, so a first launch and an
    /// empty prefs store give the same values.
    /// </summary>
    float sfxVolume = 0.75f;
    float horrorIntensity = 1f;
    bool fullscreen = true;
    float textScale = 1.08f;
    /// <summary>
    /// Index into the three resolutions in ApplyDisplaySettings: 0 = 1280×720, 1 = 1600×900, 2 =
    /// 1920×1080.
    /// </summary>
    int windowSizeIndex = 1;
    /// <summary>
    /// Seconds until the next reminder ring. UpdatePhoneReminder counts it down only while the
    /// phone is unanswered in the office.
    /// </summary>
    float phoneRingTimer = 1.5f;
    /// <summary>
    /// While positive, this enables world shake, stronger noise and glitch bars. TriggerGlitch only
    /// ever extends it.
    /// </summary>
    float glitchTimer;
    float redFlashTimer;
    float transitionOverlayAlpha;
    /// <summary>
    /// Advances only while the world is not paused or behind a menu. It drives the player bob, the
    /// noise scroll and the cycle-3 flicker, so all of these freeze during pause.
    /// </summary>
    float playTime;
    /// <summary>
    /// Phase for the hotspot marker bobbing. It advances in step with playTime.
    /// </summary>
    float pulse;
    bool isMoving;
    /// <summary>
    /// Cleared by OnApplicationFocus. UpdateAudioMix ducks ambience and music while it is false.
    /// </summary>
    bool applicationFocused = true;
    /// <summary>
    /// The location label stays fully visible while this exceeds 1.2 s, then fades to zero.
    /// </summary>
    float locationTagTimer = 1.4f;

    /// <summary>
    /// Loaded by LoadResources and null when an asset is missing. Several draw calls fall back or
    /// skip when their texture is null.
    /// </summary>
    Texture2D officeTexture, crimeTexture, interrogationTexture, endingTexture, titleTexture, paperTexture, dossierTexture, noiseTexture;
    Texture2D playerTexture, detectiveTexture, suspectTexture;
    Texture2D portraitPlayer, portraitDetective, portraitSuspect;
    Texture2D whiteTexture, blackTexture;
    AudioClip officeAmbience, crimeAmbience, interrogationAmbience, endingAmbience;
    AudioClip phoneRing, paperSound, stepSound, hitSound, glitchSound, clickSound;
    AudioClip heartbeat, heartbeatFast;
    AudioClip titleMusic, investigationMusic;
    /// <summary>
    /// All sources are components on this GameObject. CreateAudioSources creates them, and every
    /// audio method checks for null before use.
    /// </summary>
    AudioSource ambienceSource, musicSource, heartbeatSource;
    /// <summary>
    /// Parallel lists. sfxGains[i] keeps the last requested gain of sfxPool[i], so the effect
    /// volume can be recomputed whenever sfxVolume changes.
    /// </summary>
    readonly List<AudioSource> sfxPool = new List<AudioSource>();
    readonly List<float> sfxGains = new List<float>();
    /// <summary>
    /// Round-robin cursor used only when every pooled source is busy.
    /// </summary>
    int nextSfxSource;
    Font gameFont;
    /// <summary>
    /// Styles are created lazily inside OnGUI because GUI.skin is only available there. titleStyle
    /// doubles as the "already built" marker in EnsureStyles.
    /// </summary>
    GUIStyle titleStyle, subtitleStyle, bodyStyle, smallStyle, tinyStyle, buttonStyle, buttonSelectedStyle, speakerStyle, objectiveStyle, promptStyle;
    GUIStyle paperHeaderStyle, paperBodyStyle, paperSmallStyle, warningStyle, centeredStyle;
    GUIStyle compactPromptStyle, compactHintStyle;
    /// <summary>
    /// Scroll positions for the evidence list and the case summary. New games, loads and cycle
    /// changes reset them.
    /// </summary>
    Vector2 evidenceScroll;
    Vector2 caseScroll;

    /// <summary>
    /// Order matters here. Settings must load before display and audio are applied, and the audio
    /// sources must exist before ApplyAudioSettings, StartAmbience and RefreshMusic, which return
    /// early on null sources.
    /// </summary>
    void Awake()
    {
        Application.targetFrameRate = 60;
        QualitySettings.vSyncCount = 1;
        LoadSettings();
        ApplyDisplaySettings();
        LoadResources();
        CreateRuntimeTextures();
        CreateAudioSources();
        ApplyAudioSettings();
        StartAmbience(officeAmbience);
        RefreshMusic(true);
    }

    /// <summary>
    /// Resources.Load returns null for a missing asset. Null clips make PlaySfx, StartAmbience and
    /// RefreshMusic return silently rather than fail.
    /// </summary>
    void LoadResources()
    {
        officeTexture = Resources.Load<Texture2D>("Art/Office");
        crimeTexture = Resources.Load<Texture2D>("Art/CrimeScene");
        interrogationTexture = Resources.Load<Texture2D>("Art/Interrogation");
        endingTexture = Resources.Load<Texture2D>("Art/Ending");
        titleTexture = Resources.Load<Texture2D>("Art/Title");
        paperTexture = Resources.Load<Texture2D>("Art/Paper");
        dossierTexture = Resources.Load<Texture2D>("Art/Dossier");
        noiseTexture = Resources.Load<Texture2D>("Art/Noise");
        playerTexture = Resources.Load<Texture2D>("Art/Player");
        detectiveTexture = Resources.Load<Texture2D>("Art/Detective");
        suspectTexture = Resources.Load<Texture2D>("Art/Suspect");
        portraitPlayer = Resources.Load<Texture2D>("Art/PortraitPlayer");
        portraitDetective = Resources.Load<Texture2D>("Art/PortraitDetective");
        portraitSuspect = Resources.Load<Texture2D>("Art/PortraitSuspect");
        officeAmbience = Resources.Load<AudioClip>("Audio/office_ambience");
        crimeAmbience = Resources.Load<AudioClip>("Audio/crime_ambience");
        interrogationAmbience = Resources.Load<AudioClip>("Audio/interrogation_ambience");
        endingAmbience = Resources.Load<AudioClip>("Audio/ending_ambience");
        phoneRing = Resources.Load<AudioClip>("Audio/phone_ring");
        paperSound = Resources.Load<AudioClip>("Audio/paper");
        stepSound = Resources.Load<AudioClip>("Audio/step");
        hitSound = Resources.Load<AudioClip>("Audio/hit");
        glitchSound = Resources.Load<AudioClip>("Audio/glitch");
        clickSound = Resources.Load<AudioClip>("Audio/ui_click");
        heartbeat = Resources.Load<AudioClip>("Audio/heartbeat");
        heartbeatFast = Resources.Load<AudioClip>("Audio/heartbeat_fast");
        titleMusic = Resources.Load<AudioClip>("Audio/title_music");
        investigationMusic = Resources.Load<AudioClip>("Audio/investigation_music");
    }

    /// <summary>
    /// One-pixel textures. DrawTransparentRect tints whiteTexture through GUI.color, so every
    /// coloured panel in the UI is this single texture.
    /// </summary>
    void CreateRuntimeTextures()
    {
        whiteTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false); whiteTexture.SetPixel(0, 0, Color.white); whiteTexture.Apply();
        blackTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false); blackTexture.SetPixel(0, 0, Color.black); blackTexture.Apply();
    }

    void CreateAudioSources()
    {
        // Один слушатель обязателен даже для 2D-игры с несколькими AudioSource.
        if (FindAnyObjectByType<AudioListener>() == null) gameObject.AddComponent<AudioListener>();
        // Ambience and music loop in 2D with no doppler. These starting volumes are replaced by
        // ApplyAudioSettings and then by UpdateAudioMix every frame.
        ambienceSource = gameObject.AddComponent<AudioSource>(); ambienceSource.loop = true; ambienceSource.playOnAwake = false; ambienceSource.spatialBlend = 0f; ambienceSource.dopplerLevel = 0f; ambienceSource.volume = 0.26f;
        musicSource = gameObject.AddComponent<AudioSource>(); musicSource.loop = true; musicSource.playOnAwake = false; musicSource.spatialBlend = 0f; musicSource.dopplerLevel = 0f; musicSource.volume = 0.18f;
        sfxPool.Clear(); sfxGains.Clear();
        // Six one-shot sources, so at most six effects overlap. A seventh request stops one of the
        // busy sources.
        for (int i = 0; i < 6; i++)
        {
            // ignoreListenerPause keeps effects audible even if AudioListener.pause is set. Each
            // gain starts at 1 until PlaySfx records a real one.
            AudioSource source = gameObject.AddComponent<AudioSource>(); source.loop = false; source.playOnAwake = false; source.spatialBlend = 0f; source.dopplerLevel = 0f; source.ignoreListenerPause = true; source.volume = 0.6f; sfxPool.Add(source); sfxGains.Add(1f);
        }
        // Heartbeat starts silent. UpdateHeartbeat chooses its clip and fades its volume in and
        // out.
        heartbeatSource = gameObject.AddComponent<AudioSource>(); heartbeatSource.loop = true; heartbeatSource.playOnAwake = false; heartbeatSource.spatialBlend = 0f; heartbeatSource.dopplerLevel = 0f; heartbeatSource.volume = 0f;
    }

    /// <summary>
    /// Each stored value is clamped to the range its settings slider uses. textScale stays within
    /// 0.9..1.22 and windowSizeIndex within 0..2, matching the resolution table.
    /// </summary>
    void LoadSettings()
    {
        musicVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(MusicVolumeKey, 0.65f));
        sfxVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(SfxVolumeKey, 0.75f));
        horrorIntensity = Mathf.Clamp01(PlayerPrefs.GetFloat(HorrorIntensityKey, 1f));
        // PlayerPrefs has no bool type, so fullscreen is stored as an int and any non-zero value
        // means on.
        fullscreen = PlayerPrefs.GetInt(FullscreenKey, 1) != 0;
        textScale = Mathf.Clamp(PlayerPrefs.GetFloat(TextScaleKey, 1.08f), 0.9f, 1.22f);
        windowSizeIndex = Mathf.Clamp(PlayerPrefs.GetInt(WindowSizeKey, 1), 0, 2);
    }

    /// <summary>
    /// PlayerPrefs.Save writes the values to storage immediately. CloseSettings, the pause menu's
    /// quit button and OnApplicationQuit call this.
    /// </summary>
    void SaveSettings()
    {
        PlayerPrefs.SetFloat(MusicVolumeKey, musicVolume); PlayerPrefs.SetFloat(SfxVolumeKey, sfxVolume);
        PlayerPrefs.SetFloat(HorrorIntensityKey, horrorIntensity); PlayerPrefs.SetInt(FullscreenKey, fullscreen ? 1 : 0);
        PlayerPrefs.SetFloat(TextScaleKey, textScale); PlayerPrefs.SetInt(WindowSizeKey, windowSizeIndex); PlayerPrefs.Save();
    }

    void ApplyDisplaySettings()
    {
        // The resolution table is indexed by windowSizeIndex and clamped again here. The settings
        // screen labels use the same order.
        int[][] sizes = { new[] { 1280, 720 }, new[] { 1600, 900 }, new[] { 1920, 1080 } };
        int[] size = sizes[Mathf.Clamp(windowSizeIndex, 0, sizes.Length - 1)];
        // In fullscreen mode the chosen size is still passed, although the size button is disabled
        // on the settings screen.
        FullScreenMode mode = fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        Screen.SetResolution(size[0], size[1], mode);
    }

    /// <summary>
    /// Applies volumes at once when sliders move. Effect volume is 0.78 × sfxVolume × per-source
    /// gain: sfx 0.75 with gain 0.35 gives about 0.20. The music source is not set here, and
    /// UpdateAudioMix eases it on the next frames.
    /// </summary>
    void ApplyAudioSettings()
    {
        for (int i = 0; i < sfxPool.Count; i++) { AudioSource source = sfxPool[i]; if (source != null) source.volume = 0.78f * sfxVolume * sfxGains[i]; }
        if (ambienceSource != null) ambienceSource.volume = 0.22f * musicVolume;
    }

    /// <summary>
    /// Runs every frame and eases ambience and music toward a goal at 0.9 volume units per second.
    /// Any menu or lost focus ducks them: with music volume 0.65, music aims at 0.24 × 0.65 ≈ 0.156
    /// normally and about 0.050 while paused.
    /// </summary>
    void UpdateAudioMix()
    {
        if (ambienceSource != null)
        {
            float target = paused || settingsScreen || controlsScreen || !applicationFocused ? 0.35f : 1f; float goal = 0.22f * musicVolume * target;
            ambienceSource.volume = Mathf.MoveTowards(ambienceSource.volume, goal, Time.unscaledDeltaTime * 0.9f);
        }
        if (musicSource != null)
        {
            float target = paused || settingsScreen || controlsScreen || !applicationFocused ? 0.32f : 1f; float goal = 0.24f * musicVolume * target;
            musicSource.volume = Mathf.MoveTowards(musicSource.volume, goal, Time.unscaledDeltaTime * 0.9f);
        }
        // Effect volumes are reapplied every frame with the same formula as ApplyAudioSettings, so
        // a slider change reaches sources that are already playing.
        for (int i = 0; i < sfxPool.Count; i++) { AudioSource source = sfxPool[i]; if (source != null) source.volume = 0.78f * sfxVolume * sfxGains[i]; }
    }

    /// <summary>
    /// Picks the title or investigation track from titleScreen. Update calls it every frame with
    /// false, so entering or leaving the title screen swaps tracks automatically. forceRestart
    /// rewinds even when the same clip is already loaded.
    /// </summary>
    void RefreshMusic(bool forceRestart)
    {
        AudioClip target = titleScreen ? titleMusic : investigationMusic;
        if (musicSource == null || target == null) return;
        if (forceRestart || musicSource.clip != target)
        {
            musicSource.clip = target; musicSource.loop = true; musicSource.time = 0f; musicSource.Play();
        }
        else if (!musicSource.isPlaying) musicSource.Play();
    }

    /// <summary>
    /// Settings are written and the display mode is reapplied only here. The sliders already change
    /// audio and text size live while the screen is open.
    /// </summary>
    void CloseSettings()
    {
        SaveSettings();
        ApplyDisplaySettings();
        ApplyAudioSettings();
        settingsScreen = false;
        settingsOpenedFromPause = false;
        PlaySfx(clickSound, 0.35f);
    }

    void CloseControls()
    {
        controlsScreen = false;
        controlsOpenedFromPause = false;
        PlaySfx(clickSound, 0.35f);
    }

    /// <summary>
    /// World timers use unscaled time, while movement uses Time.deltaTime. The order is: timers,
    /// then audio, then the title-screen exit, then the Escape priority chain, then modal gating,
    /// then movement and interaction.
    /// </summary>
    void Update()
    {
        pauseMessageTimer = Mathf.Max(0f, pauseMessageTimer - Time.unscaledDeltaTime);
        // Story timers such as toasts, glitches and phone reminders freeze while paused or behind
        // a menu and resume where they stopped.
        bool world = !paused && !settingsScreen && !controlsScreen;
        // The location label fades even while paused, unlike the timers in the block below.
        locationTagTimer = Mathf.Max(0f, locationTagTimer - Time.unscaledDeltaTime);
        if (world)
        {
            playTime += Time.unscaledDeltaTime;
            pulse += Time.unscaledDeltaTime;
            toastTimer = Mathf.Max(0f, toastTimer - Time.unscaledDeltaTime);
            glitchTimer = Mathf.Max(0f, glitchTimer - Time.unscaledDeltaTime);
            redFlashTimer = Mathf.Max(0f, redFlashTimer - Time.unscaledDeltaTime);
            UpdatePhoneReminder();
        }
        RefreshMusic(false);
        UpdateAudioMix();
        UpdateHeartbeat();

        // On the title screen, Escape closes the confirmation first, then settings, then controls.
        // Menu buttons are handled in OnGUI, so nothing else runs here.
        if (titleScreen)
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (confirmNewGame) confirmNewGame = false;
                else if (settingsScreen) CloseSettings();
                else if (controlsScreen) CloseControls();
            }
            return;
        }
        // Escape closes the topmost layer. Story dialogue cannot be skipped, the ending ignores
        // Escape, and only the free-roam state toggles pause, autosaving when pausing.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (settingsScreen) CloseSettings();
            else if (controlsScreen) CloseControls();
            else if (dialogueOpen) Toast("Сюжетный диалог нельзя пропустить через Escape");
            else if (evidenceDetailOpen) { evidenceDetailOpen = false; caseFileOpen = true; }
            else if (caseFileOpen) caseFileOpen = false;
            else if (endingStarted) { }
            else { paused = !paused; if (paused) SaveGame(false); }
        }
        // isMoving is cleared so the player sprite stops its walking bob behind menus.
        if (paused || settingsScreen || controlsScreen) { isMoving = false; return; }
        // The ending is checked before dialogue, so the interaction key only pages the ending
        // while it runs.
        if (endingStarted) { if (IsInteractionPressed()) AdvanceEnding(); return; }
        if (dialogueOpen)
        {
            if (IsInteractionPressed()) AdvanceDialogue();
            return;
        }
        // The dossier, the evidence detail and scene transitions freeze the player but still let
        // OnGUI handle mouse input.
        if (caseFileOpen || evidenceDetailOpen || transitionLocked) { isMoving = false; return; }

        float direction = 0f;
        // Holding left and right together cancels to zero, which counts as standing still.
        if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) direction -= 1f;
        if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) direction += 1f;
        isMoving = Mathf.Abs(direction) > 0.01f;
        if (isMoving)
        {
            // At 60 fps one frame moves about 0.33 / 60 ≈ 0.0055. The clamp keeps the player
            // inside the hotspot range 0..1.
            playerX = Mathf.Clamp01(playerX + direction * moveSpeed * Time.deltaTime);
            facingRight = direction > 0f;
            stepTimer -= Time.deltaTime;
            // A footstep plays every 0.36 s while walking, with pitch randomized between 0.94 and
            // 1.06.
            if (stepTimer <= 0f) { PlaySfx(stepSound, 0.18f, UnityEngine.Random.Range(0.94f, 1.06f)); stepTimer = 0.36f; }
        }
        else stepTimer = Mathf.Min(stepTimer, 0.08f);

        if (IsInteractionPressed())
        {
            // Builds a fresh hotspot list. It returns null when nothing is closer than 0.09, and
            // then the key press does nothing.
            Hotspot hotspot = GetNearestHotspot();
            if (hotspot != null) { PlaySfx(clickSound, 0.35f); hotspot.Action?.Invoke(); }
        }
    }

    /// <summary>
    /// Repeats the ring only in the office before the phone is answered. While blocked, the timer
    /// is held at 1.2 s or more, so a ring never fires the instant a dialogue or transition ends.
    /// From cycle 3 the ring is louder, lower in pitch and repeats every 3.2 s instead of 4.5 s.
    /// </summary>
    void UpdatePhoneReminder()
    {
        bool blocked = titleScreen || place != Place.Office || phoneAnswered || dialogueOpen || caseFileOpen || endingStarted || transitionLocked;
        if (blocked) { phoneRingTimer = Mathf.Max(phoneRingTimer, 1.2f); return; }
        phoneRingTimer -= Time.unscaledDeltaTime;
        if (phoneRingTimer <= 0f)
        {
            PlaySfx(phoneRing, cycle >= 3 ? 0.46f : 0.38f, cycle >= 3 ? 0.84f : 1f);
            phoneRingTimer = cycle >= 3 ? 3.2f : 4.5f;
        }
    }

    bool IsInteractionPressed()
    {
        // GetKeyDown is true only on the frame the key goes down. Update calls this at several
        // points, but its early returns mean only one path acts per frame.
        return Input.GetKeyDown(KeyCode.E) || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return);
    }

    /// <summary>
    /// Cycle 1 has no heartbeat, cycle 2 a slow one, and cycle 3 or later, or the ending, a fast
    /// one. The target volume is scaled by the music setting and fades at 0.12 per second, so
    /// reaching 0.18 × 0.65 ≈ 0.117 takes about a second.
    /// </summary>
    void UpdateHeartbeat()
    {
        if (heartbeatSource == null) return;
        AudioClip target = null; float targetVolume = 0f;
        if (!titleScreen && !paused)
        {
            if (cycle == 2) { target = heartbeat; targetVolume = 0.06f; }
            else if (cycle >= 3 || endingStarted) { target = heartbeatFast; targetVolume = endingStarted ? 0.18f : 0.12f; }
        }
        targetVolume *= musicVolume;
        // The clip is restarted only when the target changes or playback has stopped, so the loop
        // is not retriggered every frame.
        if (target != null && (heartbeatSource.clip != target || !heartbeatSource.isPlaying)) { heartbeatSource.Stop(); heartbeatSource.clip = target; heartbeatSource.Play(); }
        heartbeatSource.volume = Mathf.MoveTowards(heartbeatSource.volume, targetVolume, Time.unscaledDeltaTime * 0.12f);
        // The source is stopped only after it has faded to silence, so leaving a heartbeat cycle
        // ends with a fade rather than a cut.
        if (targetVolume <= 0f && heartbeatSource.volume <= 0.001f) heartbeatSource.Stop();
    }

    void OnGUI()
    {
        EnsureStyles();
        // Uniform fit: on a 2560×1080 screen the scale is min(1.333, 1) = 1 and offsetX is (2560 −
        // 1920) / 2 = 320, which leaves side bars.
        float scale = Mathf.Min(Screen.width / DesignWidth, Screen.height / DesignHeight);
        float offsetX = (Screen.width - DesignWidth * scale) * 0.5f;
        float offsetY = (Screen.height - DesignHeight * scale) * 0.5f;
        // Shake is scaled by horrorIntensity, so intensity 0 removes it completely.
        float shakeX = glitchTimer > 0f ? UnityEngine.Random.Range(-8f, 8f) * horrorIntensity : 0f;
        float shakeY = glitchTimer > 0f ? UnityEngine.Random.Range(-4f, 4f) * horrorIntensity : 0f;
        Matrix4x4 matrix = Matrix4x4.TRS(new Vector3(offsetX, offsetY, 0), Quaternion.identity, Vector3.one * scale);

        GUI.matrix = matrix;
        // Paints black 100 design units beyond each edge of the design rectangle, under everything
        // else drawn this pass.
        DrawLetterboxBackground();
        if (titleScreen) { DrawTitleScreen(); return; }

        // Any open window hides the hotspot markers and the HUD, so their buttons cannot be
        // clicked underneath.
        bool hasModal = caseFileOpen || evidenceDetailOpen || paused || controlsScreen || settingsScreen;
        // Only the world layer is shaken. Overlays and UI are drawn after the unshaken matrix is
        // restored.
        GUI.matrix = matrix * Matrix4x4.Translate(new Vector3(shakeX, shakeY, 0));
        DrawWorld();
        GUI.matrix = matrix;
        DrawHorrorOverlays();
        if (!hasModal) { DrawHotspotMarkers(); DrawHud(); }
        // The ending panel replaces the dialogue box, and the windows after it stack on top in
        // call order.
        if (endingStarted) DrawEnding();
        else if (dialogueOpen) DrawDialogue();
        if (caseFileOpen) DrawCaseFile();
        if (evidenceDetailOpen) DrawEvidenceDetail();
        // Settings and controls opened from pause replace the pause panel rather than stacking on
        // it.
        if (paused && !controlsScreen && !settingsScreen) DrawPause();
        if (controlsScreen) DrawControlsScreen();
        if (settingsScreen) DrawSettingsScreen();
    }

    /// <summary>
    /// Builds every style once. Because titleStyle is the sentinel, InvalidateStyles must null it
    /// to force a rebuild. Font sizes pass through ScaledFont, so they follow the text-size
    /// setting.
    /// </summary>
    void EnsureStyles()
    {
        if (titleStyle != null) return;
        // Tries a list of operating-system font names at base size 24 and falls back to the skin's
        // font if none loads.
        if (gameFont == null) gameFont = Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI", "Arial", "Liberation Sans", "DejaVu Sans" }, 24);
        if (gameFont == null) gameFont = GUI.skin.font;
        titleStyle = NewStyle(ScaledFont(68), FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.88f, 0.85f, 0.79f));
        subtitleStyle = NewStyle(ScaledFont(28), FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.63f, 0.60f, 0.56f));
        bodyStyle = NewStyle(ScaledFont(29), FontStyle.Normal, TextAnchor.UpperLeft, new Color(0.90f, 0.88f, 0.82f)); bodyStyle.wordWrap = true;
        smallStyle = NewStyle(ScaledFont(23), FontStyle.Normal, TextAnchor.UpperLeft, new Color(0.80f, 0.79f, 0.74f)); smallStyle.wordWrap = true;
        tinyStyle = NewStyle(ScaledFont(20), FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.72f, 0.72f, 0.69f)); tinyStyle.wordWrap = true;
        speakerStyle = NewStyle(ScaledFont(25), FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.72f, 0.17f, 0.18f));
        objectiveStyle = NewStyle(ScaledFont(23), FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.86f, 0.84f, 0.77f)); objectiveStyle.wordWrap = true;
        promptStyle = NewStyle(ScaledFont(20), FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
        compactPromptStyle = NewStyle(ScaledFont(16), FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
        compactHintStyle = NewStyle(ScaledFont(15), FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.82f, 0.82f, 0.78f));
        paperHeaderStyle = NewStyle(ScaledFont(36), FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.15f, 0.14f, 0.13f));
        paperBodyStyle = NewStyle(ScaledFont(23), FontStyle.Normal, TextAnchor.UpperLeft, new Color(0.16f, 0.15f, 0.14f)); paperBodyStyle.wordWrap = true;
        paperSmallStyle = NewStyle(ScaledFont(20), FontStyle.Normal, TextAnchor.UpperLeft, new Color(0.23f, 0.21f, 0.19f)); paperSmallStyle.wordWrap = true;
        warningStyle = NewStyle(ScaledFont(22), FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.63f, 0.05f, 0.06f)); warningStyle.wordWrap = true;
        centeredStyle = NewStyle(ScaledFont(26), FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.90f, 0.88f, 0.82f)); centeredStyle.wordWrap = true;
        // The button styles copy the skin button so they keep its background. The selected variant
        // differs only in its red normal text colour.
        buttonStyle = new GUIStyle(GUI.skin.button); buttonStyle.font = gameFont; buttonStyle.fontSize = ScaledFont(23); buttonStyle.fontStyle = FontStyle.Bold;
        buttonStyle.alignment = TextAnchor.MiddleCenter; buttonStyle.normal.textColor = new Color(0.91f, 0.89f, 0.83f); buttonStyle.hover.textColor = Color.white; buttonStyle.active.textColor = Color.white; buttonStyle.padding = new RectOffset(18, 18, 8, 8);
        buttonSelectedStyle = new GUIStyle(buttonStyle); buttonSelectedStyle.normal.textColor = new Color(0.74f, 0.12f, 0.14f);
    }

    /// <summary>
    /// Multiplies by textScale, rounds, and enforces 12 points: 20 × 1.08 = 21.6 → 22, while 12 ×
    /// 0.9 = 10.8 → 11 → 12.
    /// </summary>
    int ScaledFont(int baseSize)
    {
        return Mathf.Max(12, Mathf.RoundToInt(baseSize * textScale));
    }

    /// <summary>
    /// Called after the text-size slider moves. The next EnsureStyles call rebuilds everything at
    /// the new scale.
    /// </summary>
    void InvalidateStyles()
    {
        titleStyle = null; subtitleStyle = null; bodyStyle = null; smallStyle = null; tinyStyle = null;
        buttonStyle = null; buttonSelectedStyle = null; speakerStyle = null; objectiveStyle = null; promptStyle = null;
        compactPromptStyle = null; compactHintStyle = null;
        paperHeaderStyle = null; paperBodyStyle = null; paperSmallStyle = null; warningStyle = null; centeredStyle = null;
    }

    /// <summary>
    /// Shrinks a copy of the style one point at a time until the wrapped text fits the rect height
    /// or the minimum is reached, leaving the shared style unchanged. It runs on every OnGUI pass,
    /// so long text costs one measurement per point removed.
    /// </summary>
    void DrawFittedLabel(Rect rect, string text, GUIStyle sourceStyle, int minimumFontSize)
    {
        GUIStyle style = new GUIStyle(sourceStyle); GUIContent content = new GUIContent(text ?? string.Empty);
        while (style.fontSize > minimumFontSize && style.CalcHeight(content, rect.width) > rect.height) style.fontSize--;
        GUI.Label(rect, content, style);
    }

    GUIStyle NewStyle(int size, FontStyle fontStyle, TextAnchor anchor, Color color)
    {
        // Based on the skin label with rich text enabled. Text drawn with these styles can contain
        // Unity rich-text tags.
        return new GUIStyle(GUI.skin.label) { font = gameFont, fontSize = size, fontStyle = fontStyle, alignment = anchor, normal = { textColor = color }, richText = true };
    }

    void DrawLetterboxBackground()
    {
        Color old = GUI.color; GUI.color = Color.black;
        GUI.DrawTexture(new Rect(-100, -100, 2120, 1280), blackTexture); GUI.color = old;
    }

    /// <summary>
    /// Falls back to the ending art if title art is missing. Sub-screens draw instead of the menu
    /// and return early, so the menu buttons are not clickable beneath them.
    /// </summary>
    void DrawTitleScreen()
    {
        GUI.DrawTexture(new Rect(0, 0, DesignWidth, DesignHeight), titleTexture != null ? titleTexture : endingTexture, ScaleMode.StretchToFill);
        DrawTransparentRect(new Rect(0, 0, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.22f));
        DrawTransparentRect(new Rect(0, 0, DesignWidth, 150), new Color(0.01f, 0.01f, 0.015f, 0.32f));
        if (controlsScreen) { DrawControlsScreen(); return; }
        if (settingsScreen) { DrawSettingsScreen(); return; }
        if (confirmNewGame) { DrawNewGameConfirmation(); return; }
        GUI.Label(new Rect(38, 28, 240, 44), "Greyvale\nnorthcell", compactPromptStyle);
        DrawFittedLabel(new Rect(520, 120, 880, 120), "НЕЗАВЕРШЁННОЕ ДЕЛО", titleStyle, ScaledFont(44));
        DrawTransparentRect(new Rect(690, 430, 540, 400), new Color(0.02f, 0.02f, 0.028f, 0.80f));
        DrawTransparentRect(new Rect(690, 430, 540, 4), new Color(0.45f, 0.08f, 0.10f, 0.95f));
        // Continue is disabled without a non-empty save. GUI.enabled is restored right after, so
        // later buttons stay clickable.
        GUI.enabled = HasSaveGame();
        if (GUI.Button(new Rect(740, 480, 440, 66), "ПРОДОЛЖИТЬ", buttonStyle)) { PlaySfx(clickSound, 0.5f); LoadGame(); }
        GUI.enabled = true;
        // With a save present this asks for confirmation first, because StartNewGame deletes the
        // save. Without one it starts directly.
        if (GUI.Button(new Rect(740, 560, 440, 66), HasSaveGame() ? "НАЧАТЬ ЗАНОВО" : "НАЧАТЬ ДЕЛО", buttonStyle)) { PlaySfx(clickSound, 0.5f); if (HasSaveGame()) confirmNewGame = true; else StartNewGame(); }
        if (GUI.Button(new Rect(740, 640, 440, 66), "НАСТРОЙКИ", buttonStyle)) { PlaySfx(clickSound, 0.5f); settingsScreen = true; settingsOpenedFromPause = false; }
        if (GUI.Button(new Rect(740, 720, 440, 66), "УПРАВЛЕНИЕ", buttonStyle)) { PlaySfx(clickSound, 0.5f); controlsScreen = true; controlsOpenedFromPause = false; }
        if (GUI.Button(new Rect(740, 800, 440, 66), "ВЫЙТИ", buttonStyle)) { PlaySfx(clickSound, 0.5f); Application.Quit(); }
        if (HasSaveGame()) GUI.Label(new Rect(38, 1020, 600, 28), "Автосохранение найдено", compactHintStyle);
    }

    /// <summary>
    /// Confirming clears the flag before StartNewGame. Cancel returns to the menu with the save
    /// untouched.
    /// </summary>
    void DrawNewGameConfirmation()
    {
        DrawTransparentRect(new Rect(0, 0, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.78f));
        DrawTransparentRect(new Rect(520, 275, 880, 500), new Color(0.02f, 0.02f, 0.025f, 0.98f));
        DrawFittedLabel(new Rect(590, 330, 740, 85), "НАЧАТЬ ЗАНОВО?", titleStyle, ScaledFont(38));
        DrawFittedLabel(new Rect(620, 445, 680, 110), "Текущее автосохранение будет удалено. Это действие нельзя отменить.", centeredStyle, ScaledFont(19));
        if (GUI.Button(new Rect(610, 625, 320, 64), "ОТМЕНА", buttonStyle)) { confirmNewGame = false; PlaySfx(clickSound, 0.3f); }
        if (GUI.Button(new Rect(990, 625, 320, 64), "НАЧАТЬ", buttonStyle)) { confirmNewGame = false; PlaySfx(clickSound, 0.35f); StartNewGame(); }
    }

    void DrawControlsScreen()
    {
        DrawTransparentRect(new Rect(0, 0, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.70f));
        DrawTransparentRect(new Rect(350, 145, 1220, 790), new Color(0.02f, 0.02f, 0.025f, 0.96f));
        DrawFittedLabel(new Rect(400, 175, 1120, 100), "УПРАВЛЕНИЕ", titleStyle, ScaledFont(42));
        // The help text is fitted into a fixed box and shrinks with the text size down to a
        // minimum.
        DrawFittedLabel(new Rect(490, 300, 940, 455), "A / D или ← / → — идти\n\nE, Space или Enter — взаимодействовать и продолжать диалог\n\nМышь — работа с протоколом и меню\n\nEscape — вернуться назад, закрыть окно или открыть паузу\n\nСохранение происходит автоматически после безопасных сюжетных действий.", bodyStyle, ScaledFont(20));
        if (GUI.Button(new Rect(760, 815, 400, 75), controlsOpenedFromPause ? "НАЗАД К ПАУЗЕ" : "НАЗАД", buttonStyle)) CloseControls();
    }

    /// <summary>
    /// Sliders return new values on every pass. Audio changes apply immediately, text-size changes
    /// rebuild styles in this same pass, and nothing is persisted until CloseSettings.
    /// </summary>
    void DrawSettingsScreen()
    {
        DrawTransparentRect(new Rect(0, 0, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.72f));
        DrawTransparentRect(new Rect(430, 85, 1060, 910), new Color(0.02f, 0.02f, 0.025f, 0.97f));
        DrawFittedLabel(new Rect(520, 105, 880, 100), "НАСТРОЙКИ", titleStyle, ScaledFont(42));
        // Each slider row advances 82 units and the last one 92, so the buttons below start at 250
        // + 3 × 82 + 92 = 588.
        float left = 550, sliderX = 990, valueX = 1320, row = 250;
        GUI.Label(new Rect(left,row,420,42),"Громкость атмосферы",smallStyle); float m=GUI.HorizontalSlider(new Rect(sliderX,row+10,300,28),musicVolume,0f,1f); GUI.Label(new Rect(valueX,row,100,42),Mathf.RoundToInt(m*100)+"%",smallStyle); row+=82;
        GUI.Label(new Rect(left,row,420,42),"Громкость эффектов",smallStyle); float s=GUI.HorizontalSlider(new Rect(sliderX,row+10,300,28),sfxVolume,0f,1f); GUI.Label(new Rect(valueX,row,100,42),Mathf.RoundToInt(s*100)+"%",smallStyle); row+=82;
        GUI.Label(new Rect(left,row,420,42),"Интенсивность хоррора",smallStyle); float h=GUI.HorizontalSlider(new Rect(sliderX,row+10,300,28),horrorIntensity,0f,1f); GUI.Label(new Rect(valueX,row,100,42),Mathf.RoundToInt(h*100)+"%",smallStyle); row+=82;
        GUI.Label(new Rect(left,row,420,42),"Размер текста",smallStyle); float scale=GUI.HorizontalSlider(new Rect(sliderX,row+10,300,28),textScale,0.9f,1.22f); GUI.Label(new Rect(valueX,row,100,42),Mathf.RoundToInt(scale*100)+"%",smallStyle); row+=92;
        // Approximately avoids reapplying audio for tiny float drift when no slider was actually
        // moved.
        if (!Mathf.Approximately(m,musicVolume) || !Mathf.Approximately(s,sfxVolume) || !Mathf.Approximately(h,horrorIntensity)) { musicVolume=m; sfxVolume=s; horrorIntensity=h; ApplyAudioSettings(); }
        // The styles are rebuilt before the buttons below are drawn, so the rest of this pass
        // already uses the new size.
        if (!Mathf.Approximately(scale, textScale)) { textScale = scale; InvalidateStyles(); EnsureStyles(); }
        // Toggling the mode applies immediately. It is saved only when the screen is closed.
        if (GUI.Button(new Rect(650,row,620,58),fullscreen?"РЕЖИМ: ПОЛНЫЙ ЭКРАН":"РЕЖИМ: ОКНО",buttonStyle)) { fullscreen=!fullscreen; ApplyDisplaySettings(); PlaySfx(clickSound,0.3f); } row+=72;
        // The size button is disabled in fullscreen and cycles 0 → 1 → 2 → 0.
        string[] sizeLabels={"1280 × 720","1600 × 900","1920 × 1080"}; GUI.enabled=!fullscreen; if(GUI.Button(new Rect(650,row,620,58),"РАЗМЕР ОКНА: "+sizeLabels[windowSizeIndex],buttonStyle)) { windowSizeIndex=(windowSizeIndex+1)%sizeLabels.Length; ApplyDisplaySettings(); PlaySfx(clickSound,0.3f); } GUI.enabled=true; row+=78;
        DrawFittedLabel(new Rect(585,row,750,58),"Низкая интенсивность уменьшает тряску, зерно, вспышки и громкость глитчей.",centeredStyle,ScaledFont(18));
        if (GUI.Button(new Rect(760,895,400,62),settingsOpenedFromPause?"ПРИМЕНИТЬ И НАЗАД":"ПРИМЕНИТЬ",buttonStyle)) CloseSettings();
    }

    /// <summary>
    /// Deletes the save first, then clears every runtime field a previous run could leave set, then
    /// opens the intro dialogue whose callback starts the phone. ResetCycleFlags runs after the
    /// explicit resets, so its 1.2 s overrides the 1.3 s set just before.
    /// </summary>
    void StartNewGame()
    {
        DeleteSaveGame();
        titleScreen = false; controlsScreen = false; confirmNewGame = false; settingsScreen = false; controlsOpenedFromPause = false; settingsOpenedFromPause = false; paused = false; dialogueOpen = false; dialogue.Clear(); dialogueFinished = null; endingStarted = false; endingPage = 0;
        cycle = 1; place = Place.Office; playerX = 0.18f; facingRight = true; isMoving = false;
        interactions.Clear(); foundEvidenceIds.Clear(); evidence.Clear(); selectedSuspect = 0; evidenceScroll = Vector2.zero; caseScroll = Vector2.zero;
        toastTimer = 0f; glitchTimer = 0f; redFlashTimer = 0f; transitionOverlayAlpha = 0f; phoneRingTimer = 1.3f;
        // glitchTimer is set after being zeroed above, so a new game always opens with a glitch
        // scaled by horrorIntensity.
        ResetCycleFlags(); StartAmbience(officeAmbience); glitchTimer = 0.8f * horrorIntensity; locationTagTimer = 1.7f; RefreshMusic(true);
        // The callback rings once, sets 4.5 s before the next reminder, and prompts the player. No
        // reminder fires earlier because an open dialogue blocks UpdatePhoneReminder.
        ShowDialogue(new[]{new DialogueLine("АЛЕКСЕЙ", "07:43. Я снова уснул за столом.", portraitPlayer), new DialogueLine("АЛЕКСЕЙ", "На первой странице лежит незавершённый протокол. Я не помню, когда начал его заполнять.", portraitPlayer), new DialogueLine("", "Телефон начинает звонить.")}, () => { PlaySfx(phoneRing, 0.62f); phoneRingTimer = 4.5f; Toast("Ответьте на телефон"); });
    }

    /// <summary>
    /// A key holding an empty string counts as no save.
    /// </summary>
    bool HasSaveGame() { return PlayerPrefs.HasKey(SaveKey) && !string.IsNullOrEmpty(PlayerPrefs.GetString(SaveKey, string.Empty)); }
    /// <summary>
    /// Save is called only when something was deleted.
    /// </summary>
    void DeleteSaveGame() { if (PlayerPrefs.HasKey(SaveKey)) { PlayerPrefs.DeleteKey(SaveKey); PlayerPrefs.Save(); } }

    /// <summary>
    /// Refuses on the title screen, during dialogue and during a transition. Dialogue lines and
    /// their callback are not part of SaveData, so a save made then would lose the pending
    /// callback. It returns whether the write succeeded, and only the pause menu's Save button
    /// passes notify as true.
    /// </summary>
    bool SaveGame(bool notify)
    {
        if (titleScreen || dialogueOpen || transitionLocked) { if (notify) ShowSaveFeedback("Сохранение будет доступно после текущей сцены"); return false; }
        // The interaction set is copied into a new list, so the snapshot does not share the live
        // HashSet.
        SaveData data = new SaveData { cycle=cycle, place=(int)place, playerX=playerX, facingRight=facingRight, phoneAnswered=phoneAnswered, crimeComplete=crimeComplete, interrogationComplete=interrogationComplete, cycleReadyToClose=cycleReadyToClose, endingStarted=endingStarted, endingPage=endingPage, selectedSuspect=selectedSuspect, interactions=new List<string>(interactions) };
        foreach (Evidence item in evidence) data.evidence.Add(new EvidenceSaveData { id=item.Id, title=item.Title, description=item.Description, cycle=item.Cycle });
        // A serialization or storage exception is logged and reported instead of propagating into
        // the GUI or Update call.
        try { PlayerPrefs.SetString(SaveKey, JsonUtility.ToJson(data)); PlayerPrefs.Save(); if (notify) ShowSaveFeedback("Игра сохранена"); return true; }
        catch (Exception ex) { Debug.LogError("Не удалось сохранить игру: " + ex); if (notify) ShowSaveFeedback("Ошибка сохранения"); return false; }
    }

    /// <summary>
    /// Every numeric field is clamped into range, evidence is rebuilt with duplicate and empty ids
    /// dropped, all window state is cleared, and ambience and music restart for the restored scene.
    /// Any exception, including a null result or a wrong version, deletes the save and starts a new
    /// game.
    /// </summary>
    void LoadGame()
    {
        if (!HasSaveGame()) return;
        try
        {
            SaveData data = JsonUtility.FromJson<SaveData>(PlayerPrefs.GetString(SaveKey));
            if (data == null || data.version != 4) throw new InvalidOperationException("Несовместимая версия сохранения");
            // Out-of-range values are clamped rather than rejected: a stored place of 7 loads as
            // 3, the ending scene.
            cycle = Mathf.Clamp(data.cycle, 1, FinalCycle); place = (Place)Mathf.Clamp(data.place, 0, 3); playerX = Mathf.Clamp01(data.playerX); facingRight = data.facingRight;
            phoneAnswered = data.phoneAnswered; crimeComplete = data.crimeComplete; interrogationComplete = data.interrogationComplete; cycleReadyToClose = data.cycleReadyToClose;
            // endingPage is clamped to the nine pages DrawEnding knows, and selectedSuspect to the
            // three suspect buttons.
            endingStarted = data.endingStarted; endingPage = Mathf.Clamp(data.endingPage, 0, 8); selectedSuspect = Mathf.Clamp(data.selectedSuspect, 0, 2);
            interactions.Clear(); if (data.interactions != null) foreach (string item in data.interactions) if (!string.IsNullOrEmpty(item)) interactions.Add(item);
            // HashSet.Add returns false for an id already seen, so the first copy of a duplicated
            // evidence id wins.
            foundEvidenceIds.Clear(); evidence.Clear(); if (data.evidence != null) foreach (EvidenceSaveData item in data.evidence) if (item != null && !string.IsNullOrEmpty(item.id) && foundEvidenceIds.Add(item.id)) evidence.Add(new Evidence(item.id, item.title ?? string.Empty, item.description ?? string.Empty, Mathf.Clamp(item.cycle,1,FinalCycle)));
            titleScreen = false; controlsScreen = false; confirmNewGame = false; settingsScreen = false; controlsOpenedFromPause = false; settingsOpenedFromPause = false; paused = false; dialogueOpen = false; dialogue.Clear(); dialogueFinished = null;
            // An unanswered phone rings again after 1 s. An answered one waits 4.5 s, although
            // reminders stay blocked then anyway.
            caseFileOpen = false; evidenceDetailOpen = false; transitionLocked = false; transitionOverlayAlpha = 0f; isMoving = false; evidenceScroll = Vector2.zero; caseScroll = Vector2.zero; toastTimer = 0f; glitchTimer = 0.35f * horrorIntensity; redFlashTimer = 0f; phoneRingTimer = phoneAnswered ? 4.5f : 1f; locationTagTimer = 1.5f;
            // A save taken during the ending always resumes in the ending scene, whatever place
            // was stored.
            if (endingStarted) place = Place.Ending; StartAmbienceForPlace(place); RefreshMusic(true); Toast("Автосохранение загружено");
        }
        catch (Exception ex) { Debug.LogError("Не удалось загрузить сохранение: " + ex); DeleteSaveGame(); StartNewGame(); Toast("Повреждённое сохранение удалено"); }
    }

    /// <summary>
    /// Draw order is background, cycle tints and marks, characters, then player. OnGUI calls it
    /// under the shake matrix.
    /// </summary>
    void DrawWorld()
    {
        Texture2D bg = GetBackground();
        if (bg != null) GUI.DrawTexture(new Rect(0,0,DesignWidth,DesignHeight), bg, ScaleMode.StretchToFill);
        DrawCycleDifferences();
        DrawWorldCharacters();
        DrawPlayer();
    }

    Texture2D GetBackground()
    {
        switch (place)
        {
            case Place.Office: return officeTexture;
            case Place.CrimeScene: return crimeTexture;
            case Place.Interrogation: return interrogationTexture;
            case Place.Ending: return endingTexture;
            default: return officeTexture;
        }
    }

    /// <summary>
    /// The red tint uses alpha 0.08 in cycle 2 and 0.16 from cycle 3. In the cycle-3 crime scene,
    /// the player sprite flashes while sin(playTime × 3.4) &gt; 0.96, which is about 9% of each
    /// 1.85 s period, or roughly 0.17 s.
    /// </summary>
    void DrawCycleDifferences()
    {
        if (cycle >= 2)
        {
            float red = cycle == 2 ? 0.08f : 0.16f;
            DrawTransparentRect(new Rect(0, 0, DesignWidth, DesignHeight), new Color(0.18f, 0.02f, 0.03f, red));
        }
        if (place == Place.Office && cycle >= 2)
        {
            // From cycle 2 the office shows a clock label, with fixed text in cycle 2 and dashes
            // afterwards.
            GUI.Label(new Rect(1460,115,250,80), cycle == 2 ? "07:43" : "--:--", warningStyle);
            if (cycle == 3)
            {
                DrawTransparentRect(new Rect(765,610,220,90), new Color(0.45f,0.02f,0.03f,0.28f));
                GUI.Label(new Rect(785,622,185,55), "Я БЫЛ ТАМ", warningStyle);
            }
        }
        if (place == Place.CrimeScene && cycle == 3)
        {
            DrawTransparentRect(new Rect(0,0,DesignWidth,DesignHeight), new Color(0.25f,0f,0.02f,0.10f));
            if (Mathf.Sin(playTime * 3.4f) > 0.96f) GUI.DrawTexture(new Rect(1120,325,270,490), playerTexture, ScaleMode.ScaleToFit, true);
        }
    }

    void DrawWorldCharacters()
    {
        // Characters are drawn at fixed positions. They have no link to the hotspot positions used
        // for interaction.
        if (place == Place.CrimeScene) { GUI.DrawTexture(new Rect(1500,390,260,520), detectiveTexture, ScaleMode.ScaleToFit, true); }
        else if (place == Place.Interrogation) { GUI.DrawTexture(new Rect(1350,365,290,570), suspectTexture, ScaleMode.ScaleToFit, true); GUI.DrawTexture(new Rect(110,370,280,550), detectiveTexture, ScaleMode.ScaleToFit, true); }
    }

    /// <summary>
    /// playerX 0..1 maps linearly to the sprite's left edge from 60 to 1560, so 0.5 gives x = 810.
    /// Walking bobs |sin(11t)| × 9 units upward, and standing bobs ±2.
    /// </summary>
    void DrawPlayer()
    {
        if (place == Place.Ending || endingStarted) return;
        float x = Mathf.Lerp(60, 1560, playerX);
        float bob = isMoving ? Mathf.Abs(Mathf.Sin(playTime * 11f)) * 9f : Mathf.Sin(playTime * 1.8f) * 2f;
        Rect r = new Rect(x, 470 - bob, 300, 570);
        if (!facingRight)
        {
            // Facing left mirrors the sprite around its own centre. GUI.matrix is saved and
            // restored because ScaleAroundPivot changes it.
            Matrix4x4 old = GUI.matrix; Vector2 pivot = new Vector2(r.x + r.width * .5f, r.y + r.height * .5f);
            GUIUtility.ScaleAroundPivot(new Vector2(-1,1), pivot);
            GUI.DrawTexture(r, playerTexture, ScaleMode.ScaleToFit, true); GUI.matrix = old;
        }
        else GUI.DrawTexture(r, playerTexture, ScaleMode.ScaleToFit, true);
    }

    /// <summary>
    /// Marker x = lerp(90, 1690, X). The nearest hotspot is red and 15 units wide, hotspots
    /// finished this cycle are faint green and 10 units, and others are pale and 12 units. The bob
    /// phase depends on X, so markers do not move in unison.
    /// </summary>
    void DrawHotspotMarkers()
    {
        if (dialogueOpen || caseFileOpen || evidenceDetailOpen || paused || endingStarted) return;
        List<Hotspot> hotspots = GetHotspots();
        // The same 0.09 threshold as the interaction key, so the highlighted marker is exactly
        // what pressing E will trigger.
        Hotspot nearest = GetNearestHotspot(hotspots);
        foreach (Hotspot hotspot in hotspots)
        {
            float x = Mathf.Lerp(90, 1690, hotspot.X);
            float offset = Mathf.Sin(pulse * 3f + hotspot.X * 5f) * 6f;
            bool completed = IsHotspotCompleted(hotspot);
            Color color = hotspot == nearest ? new Color(.85f,.16f,.18f,.92f) : (completed ? new Color(.38f,.52f,.42f,.26f) : new Color(.84f,.81f,.71f,.45f));
            float size = hotspot == nearest ? 15f : (completed ? 10f : 12f);
            DrawTransparentRect(new Rect(x - size * .5f, 664 + offset - size*.5f, size, size), color);
        }
        if (nearest != null)
        {
            Rect hint = new Rect(770,944,380,34);
            DrawTransparentRect(hint,new Color(.02f,.02f,.025f,.72f));
            DrawFittedLabel(new Rect(782,948,356,24),"E — " + nearest.Label,compactPromptStyle,ScaledFont(12));
        }
    }

    /// <summary>
    /// Drawn only when no window is open. The location tag stays fully opaque until its timer drops
    /// below 1.2 s. Pressing the pause button autosaves, like pausing with Escape.
    /// </summary>
    void DrawHud()
    {
        DrawTransparentRect(new Rect(0,0,DesignWidth,90), new Color(.01f,.01f,.012f,.82f));
        GUI.Label(new Rect(35,14,420,34),"ДОСЬЕ № 14-07",objectiveStyle);
        GUI.Label(new Rect(35,49,420,26),"Воспоминание "+cycle+" / "+FinalCycle,compactHintStyle);
        GUI.Label(new Rect(35,64,220,30),"Greyvale\nnorthcell",tinyStyle);
        DrawFittedLabel(new Rect(415,12,920,66), GetObjective(), objectiveStyle, ScaledFont(16));
        float tagAlpha = Mathf.Clamp01(locationTagTimer / 1.2f);
        if (tagAlpha > .01f)
        {
            Rect tag = new Rect(1380,16,310,42); DrawTransparentRect(tag,new Color(.02f,.02f,.025f,.7f*tagAlpha));
            Color oldColor=GUI.color;GUI.color=new Color(1,1,1,tagAlpha);DrawFittedLabel(new Rect(1394,22,282,28),GetPlaceLabel(),compactPromptStyle,ScaledFont(13));GUI.color=oldColor;
        }
        // The previous GUI.enabled value is restored afterwards, so the toast and later draws keep
        // their state.
        bool oldEnabled = GUI.enabled; GUI.enabled = !dialogueOpen && !caseFileOpen && !evidenceDetailOpen && !paused && !endingStarted && !transitionLocked && !settingsScreen && !controlsScreen;
        if (GUI.Button(new Rect(1510,14,170,56),"ДОСЬЕ",buttonStyle)) { PlaySfx(paperSound,0.45f); caseFileOpen = true; caseScroll = Vector2.zero; }
        if (GUI.Button(new Rect(1700,14,175,56),"ПАУЗА",buttonStyle)) { PlaySfx(clickSound,0.35f); paused=true; SaveGame(false); }
        GUI.enabled = oldEnabled;
        // The toast fades with the same alpha as its text, 1.8 × the remaining time clamped to 1.
        if (toastTimer > 0f) { float alpha = Mathf.Clamp01(toastTimer * 1.8f); DrawTransparentRect(new Rect(690,110,540,46),new Color(.02f,.02f,.025f,.8f*alpha)); Color oldColor=GUI.color;GUI.color=new Color(1,1,1,alpha);DrawFittedLabel(new Rect(708,118,504,30),toastText,compactPromptStyle,ScaledFont(12));GUI.color=oldColor;}
    }

    string GetPlaceLabel()
    {
        switch (place) { case Place.Office: return "Кабинет следователя"; case Place.CrimeScene: return "Дом Андрея Морозова"; case Place.Interrogation: return "Комната допросов"; case Place.Ending: return "Финальные воспоминания"; default: return string.Empty; }
    }

    /// <summary>
    /// The first matching rule wins, in progression order: phone, final-cycle drawer, crime scene,
    /// interrogation, return, then closing the dossier. For example, in the cycle-4 office with the
    /// phone answered but no "drawer_c4", the drawer objective shows.
    /// </summary>
    string GetObjective()
    {
        if (!phoneAnswered) return "Цель: ответить на звонок";
        if (place == Place.Office && cycle == FinalCycle && !interactions.Contains("drawer_c4")) return "Цель: осмотреть ящик стола и поднять пропавшее дело";
        if (place == Place.Office && !crimeComplete) return "Цель: выйти из кабинета и осмотреть место преступления";
        if (place == Place.CrimeScene && !crimeComplete) return cycle == FinalCycle ? "Цель: собрать полную картину убийства и найти последний след" : "Цель: найти ключевые улики и поговорить с Михаилом";
        if (crimeComplete && !interrogationComplete && place != Place.Interrogation) return cycle == FinalCycle ? "Цель: сопоставить улики на повторном допросе" : "Цель: провести допрос Виктора Соколова";
        if (place == Place.Interrogation && !interrogationComplete) return "Цель: поговорить с подозреваемым и детективом";
        if (interrogationComplete && !cycleReadyToClose) return "Цель: вернуться в кабинет";
        if (cycleReadyToClose) return cycle >= FinalCycle ? "Цель: завершить досье и назвать настоящего убийцу" : "Цель: обновить досье и перейти к следующему воспоминанию";
        return "Цель: продолжить расследование";
    }

    /// <summary>
    /// Builds a new list on every call, which happens on every OnGUI pass and key press. Cycle
    /// gates add hotspots: the footprint from cycle 2, the recording from cycle 3, and the impact
    /// and drawer from cycle 4.
    /// </summary>
    List<Hotspot> GetHotspots()
    {
        List<Hotspot> result = new List<Hotspot>();
        if (place == Place.Office)
        {
            result.Add(new Hotspot("desk",.56f,"открыть досье",InteractDesk));
            result.Add(new Hotspot("phone",.73f,"ответить на телефон",InteractPhone));
            result.Add(new Hotspot("pills",.43f,"осмотреть таблетки",InteractPills));
            result.Add(new Hotspot("board",.85f,"осмотреть доску",InteractBoard));
            if (cycle >= 4) result.Add(new Hotspot("drawer",.62f,"осмотреть ящик стола",InspectDrawer));
            result.Add(new Hotspot("office_door",.96f,"выйти из кабинета",LeaveOffice));
        }
        else if (place == Place.CrimeScene)
        {
            result.Add(new Hotspot("crime_exit",.04f,"покинуть дом",LeaveCrimeScene));
            result.Add(new Hotspot("body",.34f,"осмотреть тело",InspectBody));
            result.Add(new Hotspot("photo",.47f,"осмотреть фотографию",InspectPhoto));
            result.Add(new Hotspot("glass",.58f,"осмотреть стол",InspectGlass));
            if (cycle >= 2) result.Add(new Hotspot("footprint",.72f,"осмотреть след у окна",InspectFootprint));
            if (cycle >= 3) result.Add(new Hotspot("victim_phone",.82f,"прослушать запись",InspectVictimPhone));
            if (cycle >= 4) result.Add(new Hotspot("impact",.23f,"осмотреть след удара",InspectImpact));
            result.Add(new Hotspot("detective_crime",.91f,"поговорить с Михаилом",TalkDetectiveCrime));
        }
        else if (place == Place.Interrogation)
        {
            result.Add(new Hotspot("interrogation_exit",.05f,"вернуться в кабинет",LeaveInterrogation));
            result.Add(new Hotspot("detective_interrogation",.2f,"поговорить с Михаилом",TalkDetectiveInterrogation));
            result.Add(new Hotspot("suspect",.79f,"допросить Виктора",InterrogateSuspect));
        }
        return result;
    }

    /// <summary>
    /// A hotspot must be strictly closer than 0.09. With playerX 0.60 in the cycle-4 office, the
    /// desk (distance 0.04) loses to the drawer (0.02). On an exact tie the earlier list entry
    /// wins.
    /// </summary>
    Hotspot GetNearestHotspot() { return GetNearestHotspot(GetHotspots()); }
    Hotspot GetNearestHotspot(List<Hotspot> hotspots)
    {
        Hotspot best = null; float bestDistance = .09f;
        foreach (Hotspot hotspot in hotspots)
        {
            float distance = Mathf.Abs(playerX - hotspot.X);
            if (distance < bestDistance) { bestDistance = distance; best = hotspot; }
        }
        return best;
    }

    /// <summary>
    /// Only the listed ids track completion, using the current cycle's key. Exits and the desk
    /// never show as completed.
    /// </summary>
    bool IsHotspotCompleted(Hotspot hotspot)
    {
        if (hotspot == null) return false;
        switch (hotspot.Id)
        {
            case "phone": case "pills": case "board": case "photo": case "glass": case "body": case "footprint":
            case "victim_phone": case "drawer": case "impact": case "detective_crime": case "detective_interrogation": case "suspect":
                return interactions.Contains(hotspot.Id + "_c" + cycle);
            default: return false;
        }
    }

    /// <summary>
    /// The first answer in a cycle sets phoneAnswered, records the key and plays that cycle's call.
    /// Later presses show a short repeat line. Any cycle other than 1 or 2 uses the last branch,
    /// and evidence arrives through the callback after the call has been read.
    /// </summary>
    void InteractPhone()
    {
        if (phoneAnswered)
        {
            if (cycle == 1) ShowDialogue(new DialogueLine("АЛЕКСЕЙ", "Линия молчит. В трубке только ровный гул.", portraitPlayer));
            else if (cycle == 2) ShowDialogue(new DialogueLine("ГОЛОС В ТРУБКЕ", "Ты уже приезжал. Почему ты снова спрашиваешь адрес?"));
            else ShowDialogue(new DialogueLine("ГОЛОС В ТРУБКЕ", "Не закрывай дело, Лёша. Ты ещё не вспомнил главное."));
            return;
        }
        phoneAnswered = true; phoneRingTimer = 5f; interactions.Add("phone_c"+cycle);
        if (cycle == 1) ShowDialogue(new[]{new DialogueLine("ДЕЖУРНЫЙ","Улица Лесная, дом 17. Мужчина без признаков жизни. Возможное убийство."),new DialogueLine("АЛЕКСЕЙ","Понял. Выезжаю.",portraitPlayer),new DialogueLine("ДЕЖУРНЫЙ","Погибший — Андрей Морозов."),new DialogueLine("АЛЕКСЕЙ","...Повторите фамилию.",portraitPlayer)}, () => Toast("Место преступления доступно"));
        else if (cycle == 2)
        {
            ShowDialogue(new[]{new DialogueLine("ДЕЖУРНЫЙ","Лесная, семнадцать. Андрей Морозов. Ты уже знаешь дорогу."),new DialogueLine("АЛЕКСЕЙ","Что значит — уже знаю?",portraitPlayer),new DialogueLine("ДЕЖУРНЫЙ","Алексей... в системе уже лежат фотографии с твоей подписью. Время загрузки — 02:31.")}, () => { AddEvidence("call_log","Журнал активности","В 02:14 телефон Алексея находился у дома Андрея. Официальный вызов зарегистрирован только в 07:48.",2); TriggerGlitch(.7f); });
        }
        else
        {
            ShowDialogue(new[]{new DialogueLine("АНДРЕЙ", "Ты не помнишь, потому что очень стараешься не помнить."),new DialogueLine("АЛЕКСЕЙ","Андрей?..",portraitPlayer),new DialogueLine("АНДРЕЙ", "Закончи дело.")}, () => { AddEvidence("broken_memory","Оборванное воспоминание","Голос Андрея существует только в провале памяти Алексея. Реальный вызов в полицию был сделан в 07:48 с телефона Алексея.",3); TriggerGlitch(1.2f); redFlashTimer = .45f; });
        }
    }

    /// <summary>
    /// Opens the dossier directly from the desk hotspot and closes any open evidence detail.
    /// </summary>
    void InteractDesk() { PlaySfx(paperSound,.55f); caseFileOpen=true; evidenceDetailOpen=false; caseScroll=Vector2.zero; }

    /// <summary>
    /// Checks the key before adding it, so a repeat visit shows a fixed line for the current cycle
    /// and adds no evidence. Cycles 1 and 2 share one repeat text.
    /// </summary>
    void InteractPills()
    {
        string key="pills_c"+cycle;
        if (interactions.Contains(key))
        {
            string text = cycle<3 ? "Снотворное. По инструкции нельзя смешивать с алкоголем." : cycle==3 ? "Флакон пуст. Я не помню, сколько принял." : "Инструкция испачкана. Андрей пытался остановить меня ещё до ссоры.";
            ShowDialogue(new DialogueLine("",text,portraitPlayer)); return;
        }
        interactions.Add(key);
        if (cycle==1) ShowDialogue(new DialogueLine("АЛЕКСЕЙ","Таблетки от бессонницы. Иронично: я всё равно не сплю.",portraitPlayer));
        else if (cycle==2) { AddEvidence("medicine","Флакон лекарств","На этикетке: «Не сочетать с алкоголем. Возможны провалы памяти».",2); ShowDialogue(new DialogueLine("АЛЕКСЕЙ","Я принимал их вчера? Флакон кажется легче.",portraitPlayer)); }
        else if (cycle==3) { AddEvidence("empty_bottle","Пустой флакон","На стекле обнаружены кровь и отпечатки Алексея.",3); ShowDialogue(new[]{new DialogueLine("АЛЕКСЕЙ","Кровь на крышке...",portraitPlayer),new DialogueLine("АНДРЕЙ","Ты вымыл руки, но забыл про флакон.")}, () => TriggerGlitch(.8f)); }
        else { AddEvidence("dosage_note","Листок с дозировкой","На обороте инструкции рукой Андрея записано: «не пить после лекарства». Запись заляпана спиртом.",4); ShowDialogue(new[]{new DialogueLine("АЛЕКСЕЙ","Он пытался остановить меня ещё до ссоры.",portraitPlayer),new DialogueLine("АНДРЕЙ","Ты смеялся и сказал, что тебе уже всё равно.")}, () => TriggerGlitch(.95f)); }
    }

    void InteractBoard()
    {
        string key="board_c"+cycle;
        // HashSet.Add doubles as the repeat check: it returns false when this cycle's key already
        // exists, and the repeat line is shown.
        if (!interactions.Add(key)) { string text=cycle==1?"Старые дела. Ни одно лицо не становится легче помнить.":cycle==2?"Фотография всё ещё висит там, где я её не оставлял.":cycle==3?"Признание написано моим почерком.":"Докладная висит как приговор, который уже прочитан."; ShowDialogue(new DialogueLine("",text,portraitPlayer)); return; }
        if(cycle==1) ShowDialogue(new DialogueLine("АЛЕКСЕЙ","Фотографии старых дел. Слишком много лиц, которых я не смог спасти.",portraitPlayer));
        else if(cycle==2){ ShowDialogue(new[]{new DialogueLine("АЛЕКСЕЙ","На доске появилась наша общая фотография: я, Андрей и Михаил.",portraitPlayer),new DialogueLine("АЛЕКСЕЙ","Я точно не прикреплял её сюда.",portraitPlayer)}, () => AddEvidence("friends_photo","Фотография троих друзей","Алексей, Андрей и Михаил сняты у дома погибшего за неделю до убийства.",2)); }
        else if(cycle==3){ AddEvidence("draft_confession","Черновик признания","На обороте фотографии почерком Алексея: «Я не хотел. Он не давал мне уйти».",3); ShowDialogue(new[]{new DialogueLine("АЛЕКСЕЙ","Это мой почерк.",portraitPlayer),new DialogueLine("МИХАИЛ","Я нашёл лист в твоём ящике. Хотел поверить, что это не признание.",portraitDetective)}, () => TriggerGlitch(1f)); }
        else { AddEvidence("internal_report","Служебная докладная","Черновик внутренней проверки: Андрей собирался утром передать материалы о пропавшем деле и состоянии Алексея начальству.",4); ShowDialogue(new[]{new DialogueLine("АЛЕКСЕЙ","Вот почему он позвал меня одного.",portraitPlayer),new DialogueLine("МИХАИЛ","Он хотел помочь. И боялся, что ты сорвёшься раньше, чем попросишь помощи.",portraitDetective)}, () => TriggerGlitch(.85f)); }
    }

    /// <summary>
    /// Offered only from cycle 4. Its "drawer_c4" key unlocks the office door in LeaveOffice and
    /// advances the objective.
    /// </summary>
    void InspectDrawer()
    {
        string key="drawer_c"+cycle;
        if(interactions.Contains(key)){ ShowDialogue(new DialogueLine("АЛЕКСЕЙ","В ящике снова лежит копия пропавшего дела. Будто кто-то каждый раз возвращает её на место.",portraitPlayer)); return; }
        interactions.Add(key);
        AddEvidence("missing_case","Фрагмент пропавшего дела","В ящике лежит копия незавершённого служебного дела. Последняя пометка Андрея: «Если Алексей снова сорвётся — не оставляй это без ответа».",4);
        ShowDialogue(new[]{new DialogueLine("АЛЕКСЕЙ","Это то самое дело, из-за которого мы поссорились...",portraitPlayer),new DialogueLine("АНДРЕЙ","Ты просил ещё один день. А потом пришёл ко мне ночью.")}, () => TriggerGlitch(.8f));
    }

    /// <summary>
    /// Gates are checked in order. The door leads to the crime scene first and the interrogation
    /// once the scene is complete. Arriving at 0.08 puts the player 0.04 from the crime-scene exit,
    /// so the exit is the nearest hotspot at first.
    /// </summary>
    void LeaveOffice()
    {
        if(!phoneAnswered){ Toast("Сначала ответьте на звонок"); return; }
        if(cycle==FinalCycle && !interactions.Contains("drawer_c4")){ Toast("Сначала проверьте ящик стола"); return; }
        if(!crimeComplete){ ChangePlace(Place.CrimeScene,.08f); return; }
        if(!interrogationComplete){ ChangePlace(Place.Interrogation,.08f); return; }
        Toast("Откройте протокол на рабочем столе");
    }

    /// <summary>
    /// The key is recorded at once, but CheckCrimeCompletion runs from the dialogue callback, so
    /// completion is announced only after the last line. Evidence is added before the dialogue
    /// opens, so its toast appears beneath the box.
    /// </summary>
    void InspectBody()
    {
        string key="body_c"+cycle;
        if(interactions.Contains(key)){ ShowDialogue(new DialogueLine("АЛЕКСЕЙ","Тело Андрея лежит так же, как и раньше.",portraitPlayer)); return; }
        interactions.Add(key);
        if(cycle==1) { AddEvidence("victim","Осмотр тела","Андрей Морозов погиб от одного удара по затылку тяжёлым тупым предметом.",1); ShowDialogue(new[]{new DialogueLine("АЛЕКСЕЙ","Один точный удар. Убийца стоял близко.",portraitPlayer),new DialogueLine("АНДРЕЙ","Ближе, чем ты хочешь помнить.")}, () => { TriggerGlitch(.3f); CheckCrimeCompletion(); }); }
        else if(cycle==2) { AddEvidence("time_window","Окно смерти","Михаил уточнил время смерти: между 02:00 и 02:30.",2); ShowDialogue(new[]{new DialogueLine("МИХАИЛ","Тело нашли утром, но смерть наступила глубокой ночью.",portraitDetective),new DialogueLine("АЛЕКСЕЙ","Когда именно?",portraitPlayer),new DialogueLine("МИХАИЛ","После часа. До половины третьего.",portraitDetective)}, CheckCrimeCompletion); }
        else if(cycle==3) { AddEvidence("blood_cuff","Кровь на манжете","На фотографии осмотра видна манжета пальто Алексея рядом с телом.",3); ShowDialogue(new[]{new DialogueLine("АНДРЕЙ","Ты наклонился проверить пульс. Тогда кровь и попала на рукав."),new DialogueLine("АЛЕКСЕЙ","Я был здесь до вызова.",portraitPlayer)}, () => { TriggerGlitch(1f); CheckCrimeCompletion(); }); }
        else { AddEvidence("time_gap","Уточнение времени смерти","Тёплые следы на полу и запись звонка сдвигают момент убийства к 02:14. Убийца оставался рядом ещё несколько минут.",4); ShowDialogue(new[]{new DialogueLine("МИХАИЛ","Каждая новая улика упрямо возвращает нас к одному времени.",portraitDetective),new DialogueLine("АЛЕКСЕЙ","02:14... это не просто цифра. Я слышу удар.",portraitPlayer)}, () => { TriggerGlitch(1f); CheckCrimeCompletion(); }); }
    }

    /// <summary>
    /// The same record-then-check pattern as InspectBody. Every branch ends in
    /// CheckCrimeCompletion, so any visit can be the one that finishes the scene.
    /// </summary>
    void InspectPhoto()
    {
        string key="photo_c"+cycle;
        if(interactions.Contains(key)){ ShowDialogue(new DialogueLine("АЛЕКСЕЙ","Фотография снова тянет меня к одной и той же ночи.",portraitPlayer)); return; }
        interactions.Add(key);
        if(cycle==1) { AddEvidence("victim_photo","Фотография жертвы","На полке стоит свежая фотография Андрея и неизвестной женщины. В углу подпись: «Не забудь позвонить Лёше». ",1); ShowDialogue(new DialogueLine("АЛЕКСЕЙ","Почему он собирался звонить мне?",portraitPlayer),CheckCrimeCompletion); }
        else if(cycle==2) { AddEvidence("broken_frame","Разбитая рамка","На стекле — след свежего удара. Фотографию уронили во время ссоры.",2); ShowDialogue(new[]{new DialogueLine("МИХАИЛ","Рамка упала во время борьбы.",portraitDetective),new DialogueLine("АЛЕКСЕЙ","Значит, спор был личным.",portraitPlayer)}, CheckCrimeCompletion); }
        else if(cycle==3) { AddEvidence("photo_reflection","Отражение в стекле","В отражении окна виден Алексей с металлической статуэткой в руке.",3); ShowDialogue(new[]{new DialogueLine("АЛЕКСЕЙ","Нет. Это дефект снимка.",portraitPlayer),new DialogueLine("АНДРЕЙ","Ты сам сделал эту фотографию после удара.")}, () => { redFlashTimer=.35f; TriggerGlitch(1.1f); CheckCrimeCompletion(); }); }
        else { AddEvidence("voice_note_photo","Подпись на обратной стороне","Под стеклом спрятан обрывок: «Если снова пропадут материалы, я больше не прикрою тебя». Подпись — Андрей.",4); ShowDialogue(new[]{new DialogueLine("АЛЕКСЕЙ","Он уже не защищал меня.",portraitPlayer),new DialogueLine("АНДРЕЙ","Я пытался закончить одно дело, чтобы не началось другое.")}, () => { TriggerGlitch(.9f); CheckCrimeCompletion(); }); }
    }

    /// <summary>
    /// The per-cycle branches add different evidence ids, so each cycle's visit adds a new dossier
    /// entry instead of being deduplicated.
    /// </summary>
    void InspectGlass()
    {
        string key="glass_c"+cycle;
        if(interactions.Contains(key)){ ShowDialogue(new DialogueLine("АЛЕКСЕЙ","Стол всё ещё хранит следы разговора.",portraitPlayer)); return; }
        interactions.Add(key);
        if(cycle==1) { AddEvidence("glass_prints","Стакан со следами","На стакане отпечатки Виктора и Андрея. Рядом — следы дорогого виски.",1); ShowDialogue(new DialogueLine("АЛЕКСЕЙ","Они пили вместе незадолго до смерти Андрея.",portraitPlayer),CheckCrimeCompletion); }
        else if(cycle==2) { AddEvidence("second_glass_hint","Второй набор следов","На столе заметен круг от второго стакана, которого нет среди вещественных доказательств.",2); ShowDialogue(new[]{new DialogueLine("МИХАИЛ","На скатерти было два круга, а забрали только один стакан.",portraitDetective),new DialogueLine("АЛЕКСЕЙ","Кто-то успел убрать второй.",portraitPlayer)}, CheckCrimeCompletion); }
        else if(cycle==3) { AddEvidence("statuette","Орудие убийства","На столе отсутствует статуэтка из набора. На скатерти — след металла.",3); ShowDialogue(new[]{new DialogueLine("АЛЕКСЕЙ","Статуэтка исчезла.",portraitPlayer),new DialogueLine("АНДРЕЙ","Ты выбросил её в реку по пути обратно.")}, () => { TriggerGlitch(.9f); CheckCrimeCompletion(); }); }
        else { AddEvidence("second_glass","Второй стакан","На донышке второго стакана — след лекарства. Андрей пил воду, Алексей смешал таблетки с виски.",4); ShowDialogue(new[]{new DialogueLine("МИХАИЛ","Виктор не мог оставить это сочетание. Он не принимал лекарства.",portraitDetective),new DialogueLine("АЛЕКСЕЙ","Значит, второй человек сидел за столом дольше...",portraitPlayer)}, CheckCrimeCompletion); }
    }

    /// <summary>
    /// Offered only from cycle 2, so the three branches cover cycles 2, 3 and 4.
    /// </summary>
    void InspectFootprint()
    {
        string key="footprint_c"+cycle;
        if(interactions.Contains(key)){ ShowDialogue(new DialogueLine("АЛЕКСЕЙ","След у окна никуда не исчезает.",portraitPlayer)); return; }
        interactions.Add(key);
        if(cycle==2) { AddEvidence("mud_step","Грязный след","У окна остался один грязный след мужской обуви. Убийца задержался после удара.",2); ShowDialogue(new[]{new DialogueLine("МИХАИЛ","Соседи слышали, как кто-то долго стоял у окна после ссоры.",portraitDetective),new DialogueLine("АЛЕКСЕЙ","Будто решался — бежать или звонить.",portraitPlayer)}, CheckCrimeCompletion); }
        else if(cycle==3) { AddEvidence("shoe_match","След у окна","Размер и рисунок подошвы совпадают с обувью Алексея. След оставлен при попытке стереть отпечатки.",3); ShowDialogue(new[]{new DialogueLine("АЛЕКСЕЙ","След слишком знакомый.",portraitPlayer),new DialogueLine("МИХАИЛ","Потому что это твоя обувь.",portraitDetective)}, () => { TriggerGlitch(.9f); CheckCrimeCompletion(); }); }
        else { AddEvidence("window_pause","Следы у окна","Кто-то стоял у окна почти минуту после убийства. На стекле отпечаток ладони и след дождя от мокрого рукава.",4); ShowDialogue(new[]{new DialogueLine("АЛЕКСЕЙ","Я тянул время перед тем как звонить.",portraitPlayer),new DialogueLine("АНДРЕЙ","Ты ждал, что всё как-нибудь исчезнет.")}, () => { TriggerGlitch(.85f); CheckCrimeCompletion(); }); }
    }

    /// <summary>
    /// Offered only from cycle 3. The first branch is cycle 3 and the else branch is cycle 4.
    /// </summary>
    void InspectVictimPhone()
    {
        string key="victim_phone_c"+cycle;
        if(interactions.Contains(key)){ ShowDialogue(new DialogueLine("АЛЕКСЕЙ","Запись обрывается на ударе.",portraitPlayer)); return; }
        interactions.Add(key);
        if(cycle==3) { AddEvidence("voice_record","Фрагмент записи","На записи слышны голоса Андрея и Алексея, спор о пропавшем деле и металлический удар в 02:14.",3); ShowDialogue(new[]{new DialogueLine("ГОЛОС АНДРЕЯ","Лёша, ты не можешь продолжать так жить."),new DialogueLine("ГОЛОС АЛЕКСЕЯ","Ещё один день. Просто дай мне ещё день."),new DialogueLine("","Дальше слышен удар и тяжёлое дыхание.")}, () => { TriggerGlitch(1f); CheckCrimeCompletion(); }); }
        else { AddEvidence("full_record","Полная запись с телефона","После удара слышно, как Алексей шепчет: «Я всё исправлю». Затем он звонит Михаилу, но сбрасывает вызов, и только утром оформляет анонимный звонок в дежурную часть.",4); ShowDialogue(new[]{new DialogueLine("МИХАИЛ","Этого фрагмента раньше не было.",portraitDetective),new DialogueLine("АЛЕКСЕЙ","Я пытался собрать себя обратно прямо над его телом...",portraitPlayer)}, () => { TriggerGlitch(1.1f); CheckCrimeCompletion(); }); }
    }

    /// <summary>
    /// Offered only in cycle 4 and required by that cycle's completion check.
    /// </summary>
    void InspectImpact()
    {
        string key="impact_c"+cycle;
        if(interactions.Contains(key)){ ShowDialogue(new DialogueLine("АЛЕКСЕЙ","След от удара указывает на падение у стола.",portraitPlayer)); return; }
        interactions.Add(key);
        AddEvidence("impact_trace","След удара","На краю стола заметен смазанный след металла. Высота и направление совпадают с замахом стоящего вплотную человека.",4);
        ShowDialogue(new[]{new DialogueLine("МИХАИЛ","Я ждал, когда ты сам посмотришь сюда.",portraitDetective),new DialogueLine("АЛЕКСЕЙ","Удар пришёлся сверху... слишком близко.",portraitPlayer)}, () => { TriggerGlitch(.7f); CheckCrimeCompletion(); });
    }

    /// <summary>
    /// The repeat line varies by cycle. In cycle 2 the evidence is added in the callback, just
    /// before the completion check.
    /// </summary>
    void TalkDetectiveCrime()
    {
        string key="detective_crime_c"+cycle;
        if(interactions.Contains(key)){ ShowDialogue(new DialogueLine("МИХАИЛ", cycle<=1 ? "Осмотри комнату. Потом поговорим." : "Я всё ещё жду, когда ты сам скажешь правду.", portraitDetective)); return; }
        interactions.Add(key);
        if(cycle==1) ShowDialogue(new[]{new DialogueLine("МИХАИЛ","Виктор ушёл около часа ночи. Андрей остался не один — соседи слышали второй голос.",portraitDetective),new DialogueLine("АЛЕКСЕЙ","Кого-нибудь видели?",portraitPlayer),new DialogueLine("МИХАИЛ","Нет. Но дверь не взломана. Андрей знал убийцу.",portraitDetective)}, CheckCrimeCompletion);
        else if(cycle==2) ShowDialogue(new[]{new DialogueLine("МИХАИЛ","Ты слишком быстро решил, что виноват Виктор.",portraitDetective),new DialogueLine("АЛЕКСЕЙ","У него мотив и отпечатки.",portraitPlayer),new DialogueLine("МИХАИЛ","И алиби после часа ночи. Камера заправки его записала.",portraitDetective)}, () => { AddEvidence("victor_alibi","Алиби Виктора","Камера заправки фиксирует Виктора в 01:18, за сорок километров от дома.",2); CheckCrimeCompletion(); });
        else if(cycle==3) ShowDialogue(new[]{new DialogueLine("МИХАИЛ","Я убирал тебя из списка подозреваемых три раза.",portraitDetective),new DialogueLine("МИХАИЛ","Потому что мы были друзьями. Потому что ты смотрел на тело и будто действительно ничего не помнил.",portraitDetective),new DialogueLine("АЛЕКСЕЙ","Я ничего не помню.",portraitPlayer),new DialogueLine("МИХАИЛ","Тогда собери последнее доказательство и закончи дело.",portraitDetective)}, CheckCrimeCompletion);
        else ShowDialogue(new[]{new DialogueLine("МИХАИЛ","Андрей звонил мне в 01:52. Сказал, что ты пьян и всё ещё говоришь про пропавшее дело.",portraitDetective),new DialogueLine("МИХАИЛ","Я не успел приехать. Когда вошёл утром, ты уже стоял над телом и всё ещё верил, что расследуешь чужое убийство.",portraitDetective),new DialogueLine("АЛЕКСЕЙ","Ты дал мне прожить этот день ещё раз... и ещё раз.",portraitPlayer),new DialogueLine("МИХАИЛ","Потому что в незавершённом деле нет покоя ни для жертвы, ни для друга.",portraitDetective)}, CheckCrimeCompletion);
    }

    /// <summary>
    /// The required set grows with each cycle: 4, 5, 6, then 7 keys. Callers run it from dialogue
    /// callbacks after AdvanceDialogue has cleared dialogueOpen, so the SaveGame call here is not
    /// refused.
    /// </summary>
    void CheckCrimeCompletion()
    {
        bool ready;
        if(cycle==1) ready=interactions.Contains("body_c1") && interactions.Contains("photo_c1") && interactions.Contains("glass_c1") && interactions.Contains("detective_crime_c1");
        else if(cycle==2) ready=interactions.Contains("body_c2") && interactions.Contains("photo_c2") && interactions.Contains("glass_c2") && interactions.Contains("footprint_c2") && interactions.Contains("detective_crime_c2");
        else if(cycle==3) ready=interactions.Contains("body_c3") && interactions.Contains("photo_c3") && interactions.Contains("glass_c3") && interactions.Contains("footprint_c3") && interactions.Contains("victim_phone_c3") && interactions.Contains("detective_crime_c3");
        else ready=interactions.Contains("body_c4") && interactions.Contains("photo_c4") && interactions.Contains("glass_c4") && interactions.Contains("footprint_c4") && interactions.Contains("victim_phone_c4") && interactions.Contains("impact_c4") && interactions.Contains("detective_crime_c4");
        // The flag is set only once per cycle, so repeated checks do not repeat the toast or the
        // save.
        if (ready && !crimeComplete) { crimeComplete=true; Toast("Осмотр завершён. Отправляйтесь на допрос"); SaveGame(false); }
    }

    /// <summary>
    /// The crime-scene exit goes straight to the interrogation, skipping the office.
    /// </summary>
    void LeaveCrimeScene()
    {
        if(!crimeComplete){ Toast("Осмотр ещё не завершён"); return; }
        ChangePlace(Place.Interrogation,.08f);
    }

    /// <summary>
    /// Same record-then-check structure, ending in CheckInterrogationCompletion. The repeat line is
    /// fixed in cycle 1 and shared by all later cycles.
    /// </summary>
    void InterrogateSuspect()
    {
        string key="suspect_c"+cycle;
        if(interactions.Contains(key)){ ShowDialogue(new DialogueLine("ВИКТОР", cycle==1 ? "Я уже всё сказал." : "Спросите себя, почему вам так нужно, чтобы виноват был я.", portraitSuspect)); return; }
        interactions.Add(key);
        if(cycle==1) ShowDialogue(new[]{new DialogueLine("АЛЕКСЕЙ","Вы поссорились с Андреем. Ваши отпечатки на стакане.",portraitPlayer),new DialogueLine("ВИКТОР","Да. Он обвинил меня в краже документов. Я ушёл в час ночи.",portraitSuspect),new DialogueLine("АЛЕКСЕЙ","Кто остался с ним?",portraitPlayer),new DialogueLine("ВИКТОР","Ваш голос я слышал в подъезде. Решил, что вы пришли мирить нас.",portraitSuspect)}, CheckInterrogationCompletion);
        else if(cycle==2) ShowDialogue(new[]{new DialogueLine("АЛЕКСЕЙ","Камера подтверждает ваше алиби. Почему вы молчали обо мне?",portraitPlayer),new DialogueLine("ВИКТОР","Потому что вы следователь. Потому что вы смотрели на меня так, словно уже написали признание.",portraitSuspect),new DialogueLine("ВИКТОР","На вашем рукаве была кровь. Я видел её ещё утром.",portraitSuspect)}, () => { AddEvidence("victor_statement","Показания Виктора","Виктор видел кровь на рукаве Алексея до официального осмотра тела.",2); TriggerGlitch(.65f); CheckInterrogationCompletion(); });
        else if(cycle==3) ShowDialogue(new[]{new DialogueLine("ВИКТОР","Вы хотите, чтобы я признался? Хорошо. Я виноват в ссоре. Но ударили его вы.",portraitSuspect),new DialogueLine("АЛЕКСЕЙ","Ты не мог этого видеть.",portraitPlayer),new DialogueLine("ВИКТОР","Не видел. Но Андрей включил запись. Михаил дал мне послушать."),new DialogueLine("ВИКТОР","Вы не расследуете убийство. Вы переписываете собственную память.",portraitSuspect)}, () => { TriggerGlitch(.8f); CheckInterrogationCompletion(); });
        else ShowDialogue(new[]{new DialogueLine("АЛЕКСЕЙ","Андрей хотел передать начальству пропавшее дело и состояние моего здоровья?",portraitPlayer),new DialogueLine("ВИКТОР","Да. Он сказал мне об этом после нашей ссоры. Он боялся не вас как следователя, а вас как человека, который больше не держится.",portraitSuspect),new DialogueLine("ВИКТОР","Если бы вы не пытались закрыть дело любой ценой, его бы сейчас не пришлось заканчивать за вас.",portraitSuspect)}, () => { AddEvidence("victor_final","Финальные показания Виктора","Виктор подтверждает, что Андрей намеревался передать пропавшее дело и сообщить о состоянии Алексея начальству утром.",4); CheckInterrogationCompletion(); });
    }

    /// <summary>
    /// The repeat line differs only between the final cycle and earlier ones.
    /// </summary>
    void TalkDetectiveInterrogation()
    {
        string key="detective_interrogation_c"+cycle;
        if(interactions.Contains(key)){ ShowDialogue(new DialogueLine("МИХАИЛ", cycle<FinalCycle ? "Закрой допрос и заполни досье." : "Назови имя в досье. Я буду рядом.", portraitDetective)); return; }
        interactions.Add(key);
        if(cycle==1) ShowDialogue(new[]{new DialogueLine("МИХАИЛ","У Виктора есть мотив. Но время смерти пока не сходится.",portraitDetective),new DialogueLine("АЛЕКСЕЙ","Он мог вернуться.",portraitPlayer),new DialogueLine("МИХАИЛ","Запиши предварительную версию, но не закрывай дело поспешно.",portraitDetective)}, CheckInterrogationCompletion);
        else if(cycle==2) ShowDialogue(new[]{new DialogueLine("МИХАИЛ","Я проверил твой служебный автомобиль. Он был у дома Андрея в 01:46.",portraitDetective),new DialogueLine("АЛЕКСЕЙ","Я приехал после вызова.",portraitPlayer),new DialogueLine("МИХАИЛ","Вызов зарегистрирован в 07:48.",portraitDetective),new DialogueLine("АЛЕКСЕЙ","Тогда кто оформил маршрут?",portraitPlayer),new DialogueLine("МИХАИЛ","Ты.",portraitDetective)}, () => { AddEvidence("car_log","Маршрут служебной машины","Автомобиль Алексея находился у дома погибшего в 01:46.",2); TriggerGlitch(.8f); CheckInterrogationCompletion(); });
        else if(cycle==3) ShowDialogue(new[]{new DialogueLine("МИХАИЛ","Я заподозрил тебя, когда увидел второй стакан.",portraitDetective),new DialogueLine("АЛЕКСЕЙ","Почему не задержал меня?",portraitPlayer),new DialogueLine("МИХАИЛ","Я передал материалы внутренней безопасности и не оставлял тебя одного. Всё расследование шло под контролем.",portraitDetective),new DialogueLine("МИХАИЛ","Я хотел, чтобы ты вспомнил сам. Но дело нельзя оставить незавершённым — даже ради друга.",portraitDetective)}, () => { AddEvidence("mikhail_conclusion","Заключение Михаила","Все независимые улики указывают на Алексея Воронцова.",3); CheckInterrogationCompletion(); });
        else ShowDialogue(new[]{new DialogueLine("МИХАИЛ","Я уже вызвал внутреннюю безопасность. Они ждут за стеной.",portraitDetective),new DialogueLine("МИХАИЛ","Но последнее слово в этом деле должен написать ты. Иначе этот день будет повторяться бесконечно.",portraitDetective),new DialogueLine("АЛЕКСЕЙ","Если я впишу своё имя, всё закончится?",portraitPlayer),new DialogueLine("МИХАИЛ","Для дела — да. Для тебя — начнётся признание.",portraitDetective)}, () => { AddEvidence("ia_notice","Уведомление внутренней безопасности","Михаил официально передал материалы службы собственной безопасности и подготовил задержание Алексея после завершения протокола.",4); CheckInterrogationCompletion(); });
    }

    /// <summary>
    /// Both interrogation keys for the current cycle are required, in either order.
    /// </summary>
    void CheckInterrogationCompletion()
    {
        if(interactions.Contains("suspect_c"+cycle) && interactions.Contains("detective_interrogation_c"+cycle) && !interrogationComplete){ interrogationComplete=true; Toast("Допрос завершён. Возвращайтесь в кабинет"); SaveGame(false); }
    }

    /// <summary>
    /// cycleReadyToClose is set before the fade, and it unlocks the dossier's continue button.
    /// Arriving at 0.93 is 0.03 from the office door and 0.08 from the board, so the door is
    /// nearest.
    /// </summary>
    void LeaveInterrogation()
    {
        if(!interrogationComplete){ Toast("Поговорите с Виктором и Михаилом"); return; }
        // The routine later overwrites this tag timer with 1.55 s.
        cycleReadyToClose=true; locationTagTimer=1.2f; ChangePlace(Place.Office,.93f);
    }

    /// <summary>
    /// While a transition is running, further requests are dropped instead of queued.
    /// </summary>
    void ChangePlace(Place target,float newPlayerX){ if(!transitionLocked) StartCoroutine(ChangePlaceRoutine(target,newPlayerX)); }

    /// <summary>
    /// Fades to black over 0.22 s of unscaled time, swaps the place, position and ambience while
    /// the screen is fully covered, then fades back over 0.22 s. The save comes after
    /// transitionLocked is cleared because SaveGame refuses while it is set.
    /// </summary>
    IEnumerator ChangePlaceRoutine(Place target,float newPlayerX)
    {
        transitionLocked=true; isMoving=false;
        for(float elapsed=0f;elapsed<.22f;){ elapsed+=Time.unscaledDeltaTime; transitionOverlayAlpha=Mathf.Clamp01(elapsed/.22f); yield return null; }
        place=target; playerX=Mathf.Clamp01(newPlayerX); locationTagTimer=1.55f; StartAmbienceForPlace(target);
        TriggerGlitch(cycle>=3 ? .55f : .18f);
        for(float elapsed=0f;elapsed<.22f;){ elapsed+=Time.unscaledDeltaTime; transitionOverlayAlpha=1f-Mathf.Clamp01(elapsed/.22f); yield return null; }
        transitionOverlayAlpha=0f; transitionLocked=false; SaveGame(false);
    }

    // ---------------- Dialogue and dossier ----------------
    void DrawDialogue()
    {
        // Guards against an empty queue or a stale index, which can occur on the pass right after
        // the dialogue closes.
        if(dialogue.Count==0 || dialogueIndex<0 || dialogueIndex>=dialogue.Count) return;
        DialogueLine line=dialogue[dialogueIndex];
        Rect box=new Rect(120,720,1680,330);
        DrawTransparentRect(box,new Color(.015f,.015f,.018f,.97f)); DrawTransparentRect(new Rect(120,720,1680,5),new Color(.52f,.06f,.07f,.95f));
        float textX=180,textW=1500;
        // With a portrait, the text column starts at 400 instead of 180 and narrows to make room.
        if(line.Portrait!=null){ GUI.DrawTexture(new Rect(155,755,205,245),line.Portrait,ScaleMode.ScaleAndCrop,true); textX=400; textW=1340; }
        GUI.Label(new Rect(textX,750,textW,44),string.IsNullOrEmpty(line.Speaker)?"...":line.Speaker,speakerStyle);
        DrawFittedLabel(new Rect(textX,802,textW,176),line.Text,bodyStyle,ScaledFont(19));
        GUI.Label(new Rect(1330,1000,410,28),"E / SPACE / ENTER — дальше",compactHintStyle);
        // An invisible button covering the whole box, so a mouse click advances the dialogue like
        // the keys do.
        if(GUI.Button(box,GUIContent.none,GUIStyle.none)) AdvanceDialogue();
    }

    DialogueLine L(string speaker,string text,Texture2D portrait=null){ return new DialogueLine(speaker,text,portrait); }

    void ShowDialogue(DialogueLine line,Action finished=null){ ShowDialogue(new[]{line},finished); }
    /// <summary>
    /// Replaces any current dialogue and its callback. dialogueOpen becomes true only when at least
    /// one line was given.
    /// </summary>
    void ShowDialogue(DialogueLine[] lines,Action finished=null){ dialogue.Clear(); dialogue.AddRange(lines); dialogueIndex=0; dialogueFinished=finished; dialogueOpen=dialogue.Count>0; }
    /// <summary>
    /// After the last line, all state is cleared and the callback is taken before it runs, so the
    /// callback may call ShowDialogue. The autosave happens only if the callback did not open
    /// another dialogue; otherwise it waits until that one ends.
    /// </summary>
    void AdvanceDialogue()
    {
        if(!dialogueOpen) return; PlaySfx(clickSound,.22f); dialogueIndex++;
        if(dialogueIndex<dialogue.Count) return;
        dialogueOpen=false; dialogue.Clear(); dialogueIndex=0; Action callback=dialogueFinished; dialogueFinished=null; callback?.Invoke();
        if(!dialogueOpen) SaveGame(false);
    }

    /// <summary>
    /// The first discovery of an id wins. Later calls with the same id add nothing and make no
    /// sound.
    /// </summary>
    void AddEvidence(string id,string title,string description,int foundCycle)
    {
        if(!foundEvidenceIds.Add(id)) return;
        evidence.Add(new Evidence(id,title,description,foundCycle)); PlaySfx(paperSound,.55f,UnityEngine.Random.Range(.94f,1.04f)); Toast("Новая улика: "+title);
    }

    /// <summary>
    /// A new toast replaces the current one and restarts the 2.8 s timer, so only the latest
    /// message is visible.
    /// </summary>
    void Toast(string text){ toastText=text; toastTimer=2.8f; }
    /// <summary>
    /// The pause panel hides the HUD where toasts are drawn, so save feedback goes to the pause
    /// message instead.
    /// </summary>
    void ShowSaveFeedback(string text)
    {
        if(paused) { pauseMessage=text; pauseMessageTimer=2.5f; }
        else Toast(text);
    }

    /// <summary>
    /// Everything inside the group is positioned relative to the file rectangle at (200, 120). The
    /// continue or finish button is enabled only when all four progress flags are set.
    /// </summary>
    void DrawCaseFile()
    {
        DrawTransparentRect(new Rect(0,0,DesignWidth,DesignHeight),new Color(0,0,0,.90f));
        Rect file=new Rect(200,120,1520,840);
        Rect paper=new Rect(44,30,1432,780);
        GUI.BeginGroup(file);
        if(dossierTexture!=null) GUI.DrawTexture(new Rect(0,0,file.width,file.height),dossierTexture,ScaleMode.StretchToFill);
        else GUI.DrawTexture(new Rect(0,0,file.width,file.height),paperTexture,ScaleMode.StretchToFill);
        DrawTransparentRect(paper,new Color(.97f,.95f,.90f,.96f));
        DrawTransparentRect(new Rect(paper.x,paper.y,paper.width,94),new Color(.76f,.72f,.64f,.14f));
        DrawFittedLabel(new Rect(110,40,1300,36),"ДОСЬЕ ПО ДЕЛУ № 14-07",paperHeaderStyle,ScaledFont(17));
        float rowY=82;
        Rect officerBox=new Rect(82,rowY,430,44); Rect cycleBox=new Rect(528,rowY,330,44); Rect statusBox=new Rect(874,rowY,480,44);
        DrawTransparentRect(officerBox,new Color(.78f,.74f,.66f,.18f)); DrawTransparentRect(cycleBox,new Color(.78f,.74f,.66f,.18f)); DrawTransparentRect(statusBox,new Color(.78f,.74f,.66f,.18f));
        DrawFittedLabel(new Rect(officerBox.x+12,officerBox.y+7,officerBox.width-24,30),"Следователь: Алексей Воронцов",paperSmallStyle,ScaledFont(11));
        DrawFittedLabel(new Rect(cycleBox.x+12,cycleBox.y+7,cycleBox.width-24,30),"Воспоминание: "+cycle+" / "+FinalCycle,paperSmallStyle,ScaledFont(11));
        DrawFittedLabel(new Rect(statusBox.x+12,statusBox.y+7,statusBox.width-24,30),cycle==FinalCycle?"Статус: критическое совпадение":"Статус: промежуточное",paperSmallStyle,ScaledFont(11));
        // The two columns share one 530-unit height, divided by a thin rule at x = 760.
        Rect caseBlock = new Rect(82, 150, 650, 530);
        Rect evidenceBlock = new Rect(790, 150, 648, 530);
        DrawTransparentRect(new Rect(760,146,2,538),new Color(.30f,.25f,.18f,.22f));
        DrawCaseFields(caseBlock);
        DrawEvidenceList(evidenceBlock);
        bool ready=cycleReadyToClose && phoneAnswered && crimeComplete && interrogationComplete;
        DrawTransparentRect(new Rect(82,695,1356,1),new Color(.30f,.25f,.18f,.26f));
        if(!ready) DrawFittedLabel(new Rect(610,704,800,30),"Не все обязательные действия выполнены",warningStyle,ScaledFont(12));
        if(GUI.Button(new Rect(82,748,250,56),"ЗАКРЫТЬ",buttonStyle)) { PlaySfx(clickSound,.35f); caseFileOpen=false; }
        GUI.enabled=ready; if(GUI.Button(new Rect(1000,748,438,56),cycle<FinalCycle?"ПРОДОЛЖИТЬ":"ЗАВЕРШИТЬ ДОСЬЕ",buttonStyle)) { PlaySfx(paperSound,.7f); FinalizeCaseFile(); } GUI.enabled=true;
        GUI.EndGroup();
    }

    /// <summary>
    /// The number of suspect buttons grows with the cycle (1, 2, then 3). The content height is
    /// estimated as 760 plus 52 per extra button, and the vertical bar is forced when that exceeds
    /// the 484-unit viewport.
    /// </summary>
    void DrawCaseFields(Rect area)
    {
        GUI.BeginGroup(area);
        DrawFittedLabel(new Rect(0,0,area.width-20,30),"СВОДКА ПО ДЕЛУ",paperHeaderStyle,ScaledFont(14));
        DrawTransparentRect(new Rect(0,35,area.width-20,1),new Color(.28f,.22f,.16f,.18f));
        int choices = cycle==1 ? 1 : cycle==2 ? 2 : 3;
        float contentHeight = 760f + (choices - 1) * 52f;
        Rect viewport = new Rect(0, 46, area.width, area.height - 46);
        Rect contentRect = new Rect(0,0,area.width-22,contentHeight);
        caseScroll = GUI.BeginScrollView(viewport, caseScroll, contentRect, false, contentHeight > viewport.height);
        float y=6,width=contentRect.width-20;
        DrawPaperField(ref y,width,"ПОГИБШИЙ",HasEvidence("victim")?"Андрей Морозов, 34 года":"данные уточняются");
        // The refined time takes precedence: "time_gap" from cycle 4 overrides the range shown
        // once "victim" is found.
        DrawPaperField(ref y,width,"ВРЕМЯ СМЕРТИ",HasEvidence("time_gap")?"около 02:14":HasEvidence("victim")?"02:00–02:30":"уточняется");
        DrawPaperField(ref y,width,"ПРЕДПОЛАГАЕМОЕ ОРУДИЕ",cycle<2?"тяжёлый тупой предмет":"металлическая статуэтка");
        DrawFittedLabel(new Rect(0,y,width,24),"ОСНОВНОЙ ПОДОЗРЕВАЕМЫЙ",paperSmallStyle,ScaledFont(10)); y+=29;
        string[] choiceNames={"Виктор Соколов","Неизвестное лицо","Алексей Воронцов"};
        // Clicking a suspect saves immediately, so the choice survives a reload even before
        // finalizing.
        for(int i=0;i<choices;i++){ GUIStyle st=selectedSuspect==i?buttonSelectedStyle:buttonStyle; if(GUI.Button(new Rect(0,y,width,42),choiceNames[i],st)){ selectedSuspect=i; PlaySfx(clickSound,.35f); SaveGame(false);} y+=48; }
        string motive=cycle==1?"Конфликт из-за документов — версия не завершена":cycle==2?"Попытка скрыть пропавшее дело":cycle==3?"Страх разоблачения и потеря контроля":"Незавершённое служебное дело, алкоголь, лекарства и страх признания";
        DrawPaperField(ref y,width,"МОТИВ",motive);
        string inconsistencies=cycle==1?"Во времени смерти и версии Виктора есть пробелы.":cycle==2?"Алиби Виктора и маршрут машины противоречат протоколу.":cycle==3?"Запись, след у окна и кровь на манжете указывают на участие Алексея.":"Фрагмент пропавшего дела, запись, второй стакан и вывод внутренней безопасности сходятся в одной версии.";
        DrawPaperField(ref y,width,"КЛЮЧЕВЫЕ НЕСОСТЫКОВКИ",inconsistencies);
        string conclusion=cycle==1?"Следователь действует как обычный участник осмотра.":cycle==2?"Документы появляются раньше официального оформления вызова.":cycle==3?"Следователь становится ненадёжным свидетелем собственного расследования.":"Финальная запись готова к закрытию. Остаётся только вписать имя, которое все улики уже назвали.";
        DrawPaperField(ref y,width,"СЛУЖЕБНАЯ ПОМЕТКА",conclusion);
        GUI.EndScrollView();
        GUI.EndGroup();
    }

    /// <summary>
    /// The box height is the measured text height plus 12, clamped to 40..82, and y advances by 27
    /// for the label plus the box plus a 12-unit gap. Text measuring 30 tall gives a 42-unit box
    /// and a total advance of 81.
    /// </summary>
    void DrawPaperField(ref float y,float width,string label,string value)
    {
        DrawFittedLabel(new Rect(0,y,width,24),label,paperSmallStyle,ScaledFont(10)); y+=27;
        float height=Mathf.Clamp(paperBodyStyle.CalcHeight(new GUIContent(value),width-20)+12,40,82);
        Rect r=new Rect(0,y,width,height);
        DrawTransparentRect(r,new Color(.12f,.08f,.04f,.08f));
        DrawFittedLabel(new Rect(12,y+5,width-24,height-10),value,paperBodyStyle,ScaledFont(12));
        y+=height+12;
    }

    /// <summary>
    /// Rows sit 86 units apart and are 72 tall inside a 450-unit viewport. A scrollbar appears only
    /// when count × 86 + 12 exceeds it: five items need 442 and do not scroll, six need 528 and do.
    /// </summary>
    void DrawEvidenceList(Rect area)
    {
        GUI.BeginGroup(area);
        DrawFittedLabel(new Rect(0,0,area.width-20,34),"ПРИЛОЖЕННЫЕ УЛИКИ",paperHeaderStyle,ScaledFont(14));
        DrawFittedLabel(new Rect(0,36,area.width-20,26), "Всего: " + evidence.Count, paperSmallStyle, ScaledFont(11));
        DrawTransparentRect(new Rect(0,68,area.width-20,1),new Color(.28f,.22f,.16f,.18f));

        Rect listArea = new Rect(0, 80, area.width, area.height - 80);
        float contentHeight = Mathf.Max(listArea.height, evidence.Count * 86f + 12f);
        Rect content = new Rect(0, 0, area.width - 22, contentHeight);
        bool needsScroll = contentHeight > listArea.height + 0.5f;

        evidenceScroll = GUI.BeginScrollView(listArea, evidenceScroll, content, false, needsScroll);
        // The smaller button style is copied from buttonStyle on each pass.
        GUIStyle openButtonStyle = new GUIStyle(buttonStyle);
        openButtonStyle.fontSize = ScaledFont(11);
        openButtonStyle.padding = new RectOffset(8, 8, 6, 6);

        if (evidence.Count == 0)
        {
            DrawFittedLabel(new Rect(0, 8, area.width - 30, 38), "Улики пока не приложены.", paperSmallStyle, ScaledFont(11));
        }

        for (int i = 0; i < evidence.Count; i++)
        {
            Evidence item = evidence[i];
            Rect row = new Rect(0, i * 86f, area.width - 34, 72f);
            DrawTransparentRect(row, new Color(.12f, .08f, .04f, .08f));
            DrawFittedLabel(new Rect(12, row.y + 8, row.width - 166, 24), item.Title, paperSmallStyle, ScaledFont(11));
            DrawFittedLabel(new Rect(12, row.y + 38, row.width - 166, 22), "Воспоминание " + item.Cycle, paperSmallStyle, ScaledFont(10));
            // Opening an item swaps windows: the case file closes, and the detail view shows the
            // item at this list index.
            if (GUI.Button(new Rect(row.width - 136, row.y + 14, 122, 44), "ОТКРЫТЬ", openButtonStyle))
            {
                evidenceDetailIndex = i;
                evidenceDetailOpen = true;
                caseFileOpen = false;
                PlaySfx(paperSound, 0.35f);
            }
        }

        GUI.EndScrollView();
        GUI.EndGroup();
    }

    void DrawEvidenceDetail()
    {
        // An index no longer valid for the evidence list closes the detail view instead of
        // drawing.
        if(evidenceDetailIndex<0||evidenceDetailIndex>=evidence.Count){ evidenceDetailOpen=false; return; }
        Evidence item=evidence[evidenceDetailIndex];
        DrawTransparentRect(new Rect(0,0,DesignWidth,DesignHeight),new Color(0,0,0,.92f));
        Rect detail=new Rect(380,180,1160,640);
        GUI.BeginGroup(detail);
        if(dossierTexture!=null) GUI.DrawTexture(new Rect(0,0,detail.width,detail.height),dossierTexture,ScaleMode.StretchToFill);
        else GUI.DrawTexture(new Rect(0,0,detail.width,detail.height),paperTexture,ScaleMode.StretchToFill);
        Rect paper=new Rect(48,28,1064,580);
        DrawTransparentRect(paper,new Color(.97f,.95f,.90f,.96f));
        DrawTransparentRect(new Rect(48,28,1064,76),new Color(.76f,.72f,.64f,.12f));
        DrawFittedLabel(new Rect(80,46,1000,40),item.Title.ToUpperInvariant(),paperHeaderStyle,ScaledFont(16));
        DrawTransparentRect(new Rect(80,100,1000,1),new Color(.30f,.25f,.18f,.22f));
        DrawFittedLabel(new Rect(80,122,1000,292),item.Description,paperBodyStyle,ScaledFont(14));
        DrawTransparentRect(new Rect(80,438,1000,46),new Color(.12f,.08f,.04f,.06f));
        DrawFittedLabel(new Rect(94,446,972,30),"Обнаружено в воспоминании: "+item.Cycle,paperSmallStyle,ScaledFont(11));
        DrawTransparentRect(new Rect(80,508,1000,1),new Color(.30f,.25f,.18f,.24f));
        // Returns to the case file rather than to the world, mirroring the Escape handling in
        // Update.
        if(GUI.Button(new Rect(340,536,480,54),"ВЕРНУТЬСЯ К ДОСЬЕ",buttonStyle)) { evidenceDetailOpen=false; caseFileOpen=true; PlaySfx(clickSound,.35f);} 
        GUI.EndGroup();
    }

    /// <summary>
    /// Before the final cycle, only the first suspect is accepted, and accepting still ends with a
    /// failure dialogue whose callback advances the cycle. In the final cycle, only index 2 starts
    /// the ending. Any other choice explains, then reopens the dossier with its scroll positions
    /// reset.
    /// </summary>
    void FinalizeCaseFile()
    {
        if(cycle<FinalCycle)
        {
            if(selectedSuspect!=0){ Toast("Эта версия пока не выдерживает проверку уликами"); return; }
            caseFileOpen=false;
            ShowDialogue(new[]{new DialogueLine("АЛЕКСЕЙ","Предварительный подозреваемый — Виктор Соколов. Но досье всё ещё не складывается.",portraitPlayer),new DialogueLine("СИСТЕМА","ОШИБКА: дело не может быть завершено."),new DialogueLine("АНДРЕЙ", cycle==1?"Ты забыл второй стакан.":cycle==2?"Ты забыл маршрут.":"Ты забыл, почему пришёл ко мне.")}, AdvanceCycle);
            return;
        }
        if(selectedSuspect!=2){ caseFileOpen=false; ShowDialogue(new[]{new DialogueLine("МИХАИЛ","Нет. Ты снова пытаешься закончить дело чужим именем.",portraitDetective),new DialogueLine("МИХАИЛ","Сверь запись, след у окна, вторую дозу лекарства и обрывок пропавшего дела.",portraitDetective)}, () => { caseScroll=Vector2.zero; evidenceScroll=Vector2.zero; caseFileOpen=true; Toast("Сверьте улики и выберите подозреваемого самостоятельно"); }); return; }
        caseFileOpen=false;
        ShowDialogue(new[]{new DialogueLine("АЛЕКСЕЙ","Подозреваемый: следователь Алексей Воронцов.",portraitPlayer),new DialogueLine("АЛЕКСЕЙ","Причина: страх разоблачения, алкоголь, лекарства и попытка скрыть незавершённое дело.",portraitPlayer),new DialogueLine("МИХАИЛ","Теперь вспомни всё.",portraitDetective)}, StartEnding);
    }

    /// <summary>
    /// TriggerGlitch(2) plays at the 0.42 gain cap. cycle increments before StartAmbience, so the
    /// ambience pitch already uses the new cycle. No save is made here; AdvanceDialogue saves once
    /// this cycle's intro dialogue finishes.
    /// </summary>
    void AdvanceCycle()
    {
        TriggerGlitch(2f); redFlashTimer=.55f*horrorIntensity; cycle++; place=Place.Office; playerX=.18f; selectedSuspect=0; caseScroll=Vector2.zero; evidenceScroll=Vector2.zero;
        ResetCycleFlags(); StartAmbience(officeAmbience); locationTagTimer=1.6f;
        // Cycle 4 falls to the else branch, whose intro callback rings the phone louder and sooner
        // than in earlier cycles.
        if(cycle==2)
        {
            ShowDialogue(new[]{new DialogueLine("АЛЕКСЕЙ","07:43. Я снова уснул за столом.",portraitPlayer),new DialogueLine("АЛЕКСЕЙ","Почему досье уже заполнено моим почерком?",portraitPlayer),new DialogueLine("","Телефон начинает звонить тем же ритмом.")}, () => { PlaySfx(phoneRing,.62f); phoneRingTimer=4.5f; });
        }
        else if(cycle==3)
        {
            ShowDialogue(new[]{new DialogueLine("АЛЕКСЕЙ","07:43. В кабинете пахнет виски и кровью.",portraitPlayer),new DialogueLine("АНДРЕЙ","Ты почти вспомнил, Лёша."),new DialogueLine("","Телефон звонит, хотя провод вырван из стены.")}, () => { PlaySfx(phoneRing,.66f,.82f); phoneRingTimer=3.4f; TriggerGlitch(.7f); });
        }
        else
        {
            ShowDialogue(new[]{new DialogueLine("АЛЕКСЕЙ","07:43. Я проснулся до звонка. Словно уже знаю, чем закончится это утро.",portraitPlayer),new DialogueLine("АНДРЕЙ","Это последний круг. Закрой незавершённое дело."),new DialogueLine("","В ящике стола что-то стучит в такт звонку.")}, () => { PlaySfx(phoneRing,.68f,.88f); phoneRingTimer=3.1f; TriggerGlitch(.8f); });
        }
    }

    /// <summary>
    /// Clears only per-cycle progress and open windows. interactions and evidence persist, and
    /// because the keys carry a cycle suffix, old entries do not count in the new cycle.
    /// </summary>
    void ResetCycleFlags()
    {
        phoneAnswered=false; phoneRingTimer=1.2f; crimeComplete=false; interrogationComplete=false; cycleReadyToClose=false; caseFileOpen=false; evidenceDetailOpen=false;
    }

    /// <summary>
    /// Called from a dialogue callback, so AdvanceDialogue saves right after with endingStarted
    /// set. playerX is moved, but DrawPlayer hides the player in the ending.
    /// </summary>
    void StartEnding()
    {
        endingStarted=true; endingPage=0; place=Place.Ending; playerX=.5f; StartAmbience(endingAmbience); PlaySfx(hitSound,.85f); redFlashTimer=1f; TriggerGlitch(1.2f);
    }

    /// <summary>
    /// Pages run 0..8, and each press saves the page. Pressing on page 8 deletes the save and
    /// returns to the title, so a finished game cannot be continued. The music switches on the next
    /// frame through RefreshMusic.
    /// </summary>
    void AdvanceEnding()
    {
        PlaySfx(clickSound,.28f); endingPage++;
        if(endingPage>8){ endingStarted=false; titleScreen=true; controlsScreen=false; settingsScreen=false; paused=false; DeleteSaveGame(); StartAmbience(officeAmbience); }
        else SaveGame(false);
    }

    /// <summary>
    /// Page 8 and any higher value use the default text. The prompt changes to "main menu" on the
    /// last page.
    /// </summary>
    void DrawEnding()
    {
        string title,text;
        switch(endingPage)
        {
            case 0: title="01:46"; text="Алексей приходит к Андрею с бутылкой виски и просит ещё один день, чтобы восстановить пропавшие материалы дела."; break;
            case 1: title="01:52"; text="Андрей говорит, что утром передаст начальству пропавшее дело и расскажет о состоянии Алексея. Он больше не собирается его прикрывать."; break;
            case 2: title="01:58"; text="Ссора становится личной. Андрей пытается забрать таблетки и убирает бутылку, но Алексей уже не контролирует ни речь, ни страх."; break;
            case 3: title="02:13"; text="Андрей включает запись на телефоне, чтобы зафиксировать разговор. Алексей видит на столе металлическую статуэтку и хватает её первым же движением."; break;
            case 4: title="02:14"; text="Один удар. Андрей падает. Алексей шепчет, что всё исправит, стирает второй стакан и стоит у окна, не решаясь позвонить сразу."; break;
            case 5: title="02:31"; text="Вернувшись в кабинет, Алексей начинает писать досье на собственное преступление. Алкоголь и лекарства рвут память на повторяющиеся, неполные фрагменты."; break;
            case 6: title="07:48"; text="Михаил получает анонимный вызов с телефона Алексея, сообщает внутренней безопасности и держит расследование под контролем, надеясь, что друг сам произнесёт правду."; break;
            case 7: title="ПРИЗНАНИЕ"; text="Все четыре круга вели к одному: погибший был другом, следователь — убийцей, а незавершённое дело оказалось и служебным, и личным одновременно."; break;
            default: title="ДЕЛО ЗАВЕРШЕНО"; text="Подозреваемый: Алексей Воронцов.\n\nМихаил снимает с него удостоверение. За дверью ждёт конвой. На столе остаётся закрытое досье Андрея и другое дело — то самое, которое Алексей так и не смог закончить вовремя."; break;
        }
        GUI.DrawTexture(new Rect(0,0,DesignWidth,DesignHeight),endingTexture,ScaleMode.StretchToFill);
        DrawTransparentRect(new Rect(0,0,DesignWidth,DesignHeight),new Color(0,0,0,.62f));
        DrawTransparentRect(new Rect(320,190,1280,650),new Color(.02f,.015f,.018f,.92f));
        DrawTransparentRect(new Rect(320,190,1280,4),new Color(.45f,.08f,.10f,.95f));
        DrawFittedLabel(new Rect(410,245,1100,105),title,titleStyle,ScaledFont(38));
        DrawFittedLabel(new Rect(450,380,1020,320),text,centeredStyle,ScaledFont(19));
        GUI.Label(new Rect(700,770,520,28),endingPage<8?"E / SPACE / ENTER — продолжить":"E / SPACE / ENTER — в главное меню",compactPromptStyle);
    }

    void DrawPause()
    {
        DrawTransparentRect(new Rect(0,0,DesignWidth,DesignHeight),new Color(0,0,0,.76f));
        DrawTransparentRect(new Rect(590,155,740,790),new Color(.02f,.02f,.025f,.97f));
        DrawFittedLabel(new Rect(700,190,520,105),"ПАУЗА",titleStyle,ScaledFont(42));
        if(GUI.Button(new Rect(755,335,410,62),"ПРОДОЛЖИТЬ",buttonStyle)){ paused=false; PlaySfx(clickSound,.35f); }
        if(GUI.Button(new Rect(755,420,410,62),"СОХРАНИТЬ",buttonStyle)){ PlaySfx(clickSound,.35f); SaveGame(true); }
        if (GUI.Button(new Rect(755, 505, 410, 62), "НАСТРОЙКИ", buttonStyle)) { settingsScreen=true; settingsOpenedFromPause=true; PlaySfx(clickSound,.35f); }
        if (GUI.Button(new Rect(755, 590, 410, 62), "УПРАВЛЕНИЕ", buttonStyle)) { controlsScreen=true; controlsOpenedFromPause=true; PlaySfx(clickSound,.35f); }
        // The save runs before titleScreen is set, because SaveGame refuses on the title screen.
        if(GUI.Button(new Rect(755,675,410,62),"В ГЛАВНОЕ МЕНЮ",buttonStyle)){ SaveGame(false); paused=false; titleScreen=true; controlsScreen=false; settingsScreen=false; StartAmbience(officeAmbience); RefreshMusic(true); PlaySfx(clickSound,.35f); }
        // Game and settings are both written before quitting. OnApplicationQuit also saves, but
        // SaveGame does nothing if a dialogue or transition is active.
        if(GUI.Button(new Rect(755,760,410,62),"ВЫЙТИ ИЗ ИГРЫ",buttonStyle)){ SaveGame(false); SaveSettings(); Application.Quit(); }
        if(pauseMessageTimer > 0f){ DrawFittedLabel(new Rect(675,842,570,42),pauseMessage,compactPromptStyle,ScaledFont(13)); }
        else DrawFittedLabel(new Rect(675,852,570,44),"Автосохранение создаётся после сюжетных действий",compactHintStyle,ScaledFont(12));
    }

    /// <summary>
    /// Noise alpha is (0.035 + 0.018 × cycle, plus 0.25 during a glitch) × horrorIntensity: cycle 3
    /// gives 0.089, or 0.339 during a glitch. Texture coordinates of 1920/256 = 7.5 by 1080/256 =
    /// 4.21875 tile the noise once per 256 design units, scrolling 37 units per second.
    /// </summary>
    void DrawHorrorOverlays()
    {
        if (noiseTexture != null && horrorIntensity > 0.001f)
        {
            float intensity = 0.035f + cycle * 0.018f;
            if (glitchTimer>0) intensity += 0.25f;
            Color old=GUI.color; GUI.color=new Color(1,1,1,Mathf.Clamp01(intensity*horrorIntensity));
            float offset=(playTime*37f)%256f;
            GUI.DrawTextureWithTexCoords(new Rect(0,0,DesignWidth,DesignHeight),noiseTexture,new Rect(offset/256f,0,7.5f,4.21875f),true);
            GUI.color=old;
        }
        DrawVignette();
        if(glitchTimer>0 && horrorIntensity>0.001f)
        {
            // Eight random horizontal bars every frame during a glitch, alternating red and cyan,
            // with opacity scaled by intensity.
            for(int i=0;i<8;i++)
            {
                float y=UnityEngine.Random.Range(0f,DesignHeight); float h=UnityEngine.Random.Range(4f,35f);
                Color color=i%2==0?new Color(.7f,.02f,.03f,.12f*horrorIntensity):new Color(.02f,.35f,.42f,.08f*horrorIntensity);
                DrawTransparentRect(new Rect(UnityEngine.Random.Range(-80f,80f),y,DesignWidth,h),color);
            }
        }
        // Alpha is timer × 0.5 × intensity, so a 1 s flash at full intensity starts at 0.5 and
        // fades linearly.
        if(redFlashTimer>0 && horrorIntensity>0.001f) DrawTransparentRect(new Rect(0,0,DesignWidth,DesignHeight),new Color(.6f,0,.02f,Mathf.Clamp01(redFlashTimer*.5f*horrorIntensity)));
        // The transition fade ignores horrorIntensity and is drawn last among the overlays, so it
        // covers the whole world during a scene change.
        if(transitionOverlayAlpha>0) DrawTransparentRect(new Rect(0,0,DesignWidth,DesignHeight),new Color(0,0,0,transitionOverlayAlpha));
    }

    /// <summary>
    /// Four flat dark bands along the edges, not a gradient, all scaled by horrorIntensity.
    /// </summary>
    void DrawVignette()
    {
        if(horrorIntensity<=0.001f)return;
        DrawTransparentRect(new Rect(0,0,DesignWidth,100),new Color(0,0,0,.45f*horrorIntensity));
        DrawTransparentRect(new Rect(0,990,DesignWidth,90),new Color(0,0,0,.50f*horrorIntensity)); DrawTransparentRect(new Rect(0,0,100,DesignHeight),new Color(0,0,0,.40f*horrorIntensity)); DrawTransparentRect(new Rect(1820,0,100,DesignHeight),new Color(0,0,0,.40f*horrorIntensity));
    }

    void DrawTransparentRect(Rect rect,Color color)
    {
        // GUI.color is restored after drawing, so the tint does not leak into later GUI calls.
        Color old=GUI.color;GUI.color=color;GUI.DrawTexture(rect,whiteTexture);GUI.color=old;
    }

    bool HasEvidence(string id) { return foundEvidenceIds.Contains(id); }
    /// <summary>
    /// A shorter glitch never cuts a longer one short. The sound gain is 0.24 per second of
    /// duration times intensity, capped at 0.42: a 1 s glitch at full intensity plays at 0.24.
    /// </summary>
    void TriggerGlitch(float duration)
    {
        glitchTimer=Mathf.Max(glitchTimer,duration);
        float gain = Mathf.Clamp(duration * 0.24f * horrorIntensity, 0f, 0.42f);
        PlaySfx(glitchSound,gain);
    }

    void PlaySfx(AudioClip clip,float volume=1f,float pitch=1f)
    {
        // Nothing plays when effects are muted, so sfxGains keep their previous values.
        if(clip==null || sfxPool.Count==0 || sfxVolume<=0.001f) return;
        // Предпочитаем свободный источник. Если все заняты, реиспользуем строго по кругу,
        // чтобы интерфейсные и сюжетные звуки не перезаписывали друг друга случайным образом.
        AudioSource source=null; int index=-1;
        for(int i=0;i<sfxPool.Count;i++){ AudioSource candidate=sfxPool[i]; if(candidate != null && !candidate.isPlaying){ source=candidate; index=i; break; } }
        if(source==null)
        {
            // The cursor advances only when a busy source has to be taken, not on every call.
            index=nextSfxSource % sfxPool.Count;
            source=sfxPool[index]; nextSfxSource=(nextSfxSource+1)%sfxPool.Count; source.Stop();
        }
        // The requested gain is stored per source, so UpdateAudioMix can keep reapplying sfxVolume
        // to it while it plays.
        float gain=Mathf.Clamp01(volume); sfxGains[index]=gain;
        // Pitch is clamped to 0.75..1.25 whatever the caller asks for.
        source.pitch=Mathf.Clamp(pitch,0.75f,1.25f); source.clip=clip; source.volume=0.78f*sfxVolume*gain; source.Play();
    }

    /// <summary>
    /// The ending scene and any unknown place both use the ending ambience.
    /// </summary>
    void StartAmbienceForPlace(Place target)
    {
        if(target==Place.Office) StartAmbience(officeAmbience);
        else if(target==Place.CrimeScene) StartAmbience(crimeAmbience);
        else if(target==Place.Interrogation) StartAmbience(interrogationAmbience);
        else StartAmbience(endingAmbience);
    }

    /// <summary>
    /// Pitch is set even when the same clip is already playing, so a new cycle lowers the pitch of
    /// the current loop. A new clip starts at a random point, except the ending clip and clips of
    /// one second or less, which start at 0.
    /// </summary>
    void StartAmbience(AudioClip clip)
    {
        if(ambienceSource==null || clip==null) return;
        ambienceSource.pitch = cycle>=3 ? .93f : cycle==2 ? .97f : 1f;
        if(ambienceSource.clip==clip && ambienceSource.isPlaying) return;
        ambienceSource.Stop(); ambienceSource.clip=clip; ambienceSource.time=clip.length>1f && clip!=endingAmbience ? UnityEngine.Random.Range(0f,clip.length-.5f) : 0f; ambienceSource.Play();
    }

    /// <summary>
    /// Losing focus always ducks audio through applicationFocused. Outside the title and ending, it
    /// pauses only in free roam and then attempts a save, which SaveGame itself refuses during
    /// dialogue or a transition.
    /// </summary>
    void OnApplicationFocus(bool hasFocus)
    {
        applicationFocused = hasFocus;
        if (!hasFocus && !titleScreen && !endingStarted)
        {
            if (!dialogueOpen && !caseFileOpen && !evidenceDetailOpen && !transitionLocked && !settingsScreen && !controlsScreen)
                paused = true;
            SaveGame(false);
        }
    }
    /// <summary>
    /// When the application is suspended, a save is attempted. The same SaveGame refusals apply.
    /// </summary>
    void OnApplicationPause(bool pauseStatus) { if (pauseStatus) SaveGame(false); }
    /// <summary>
    /// Both progress and settings are written on exit.
    /// </summary>
    void OnApplicationQuit() { SaveGame(false); SaveSettings(); }
}
