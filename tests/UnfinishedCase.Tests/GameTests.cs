/*
 * End-to-end tests that start the game through Game, either fresh or from a save built by SaveOf.
 * They drive it with clicks, key presses, slider moves and focus changes. They then check the
 * drawn text, whether buttons are enabled, the sounds started, the resolutions set, and the save
 * and settings written to the prefs file. Each test builds its own Game with its own prefs file,
 * so no test depends on another's save. Walked is the shared start for the pause and focus tests.
 */
using System.Reflection;
using UnityEngine;
using Xunit;

public sealed class GameTests
{
    /// <summary>
    /// These are the place numbers as SaveOf writes them into a save's "place" field.
    /// </summary>
    const int Office = 0, CrimeScene = 1, Interrogation = 2;

    [Fact]
    public void StartDrawsTheTitleMenuWithTheTitleMusic()
    {
        Game game = new Game();
        Assert.True(game.Shows("НЕЗАВЕРШЁННОЕ ДЕЛО") && game.Shows("Title"));
        // Without a save file, ПРОДОЛЖИТЬ is drawn but disabled.
        Assert.False(game.Button("ПРОДОЛЖИТЬ").Enabled);
        foreach (string button in new[] { "НАЧАТЬ ДЕЛО", "НАСТРОЙКИ", "УПРАВЛЕНИЕ", "ВЫЙТИ" }) Assert.True(game.Button(button).Enabled);
        Assert.True(game.Played("title_music"));
    }

    [Fact]
    public void NewCaseTellsTheIntroThenAsksToAnswerThePhone()
    {
        Game game = new Game();
        game.Click("НАЧАТЬ ДЕЛО");
        Assert.True(game.Shows("07:43. Я снова уснул за столом."));
        game.FinishDialogue();
        Assert.True(game.Shows("Цель: ответить на звонок") && game.Shows("Ответьте на телефон"));
        Assert.True(game.Played("phone_ring"));
    }

    [Fact]
    public void OneMemoryLeadsThroughEveryPlaceIntoTheNext()
    {
        Game game = new Game();
        game.Click("НАЧАТЬ ДЕЛО");
        game.FinishDialogue();
        // Use walks right with D until the prompt shows, then presses E.
        game.Use(KeyCode.D, "ответить на телефон");
        Assert.True(game.Shows("Улица Лесная, дом 17. Мужчина без признаков жизни. Возможное убийство."));
        game.FinishDialogue();
        game.Use(KeyCode.D, "выйти из кабинета");
        // Half a second of frames lets the move to the next place finish before the scene is
        // checked.
        game.Wait(0.5f);
        Assert.True(game.Shows("CrimeScene") && game.Shows("Detective") && game.Shows("Дом Андрея Морозова"));
        foreach (string clue in new[] { "осмотреть тело", "осмотреть фотографию", "осмотреть стол", "поговорить с Михаилом" })
        {
            game.Use(KeyCode.D, clue);
            game.FinishDialogue();
        }
        Assert.True(game.Shows("Осмотр завершён. Отправляйтесь на допрос"));
        game.Use(KeyCode.A, "покинуть дом");
        game.Wait(0.5f);
        Assert.True(game.Shows("Interrogation") && game.Shows("Suspect"));
        game.Use(KeyCode.D, "поговорить с Михаилом");
        game.FinishDialogue();
        game.Use(KeyCode.D, "допросить Виктора");
        game.FinishDialogue();
        Assert.True(game.Shows("Допрос завершён. Возвращайтесь в кабинет"));
        // Sounds are cleared here so that Played only sees what the move back to the office
        // starts.
        PlayerLoop.Sounds.Clear();
        game.Use(KeyCode.A, "вернуться в кабинет");
        game.Wait(0.5f);
        Assert.True(game.Played("office_ambience") && game.Shows("Office") && game.Shows("Цель: обновить досье и перейти к следующему воспоминанию"));
        game.Click("ДОСЬЕ");
        // A complete first memory leaves three items in the dossier.
        Assert.True(game.Shows("Всего: 3"));
        // The dossier's ПРОДОЛЖИТЬ, which is enabled once the memory's required steps are done,
        // leads into memory 2.
        game.Click("ПРОДОЛЖИТЬ");
        game.FinishDialogue();
        Assert.True(game.Shows("Воспоминание 2 / 4"));
    }

    [Fact]
    public void DossierListsTheEvidenceAndOpensAnItem()
    {
        // The phone has been answered, but the crime scene and interrogation are not done, so the
        // dossier's ПРОДОЛЖИТЬ stays disabled.
        Game game = new Game(Game.SaveOf(1, Office, phone: true, evidence: 2));
        game.Click("ПРОДОЛЖИТЬ");
        game.Click("ДОСЬЕ");
        Assert.True(game.Shows("ДОСЬЕ ПО ДЕЛУ № 14-07") && game.Shows("Всего: 2") && game.Shows("Улика 1") && game.Shows("Улика 2"));
        Assert.True(game.Shows("Не все обязательные действия выполнены"));
        Assert.False(game.Button("ПРОДОЛЖИТЬ").Enabled);
        // nth = 2 picks the second of the buttons that share the text ОТКРЫТЬ, which opens Улика
        // 2.
        game.Click("ОТКРЫТЬ", 2);
        Assert.True(game.Shows("УЛИКА 2") && game.Shows("Описание 2") && game.Shows("Обнаружено в воспоминании: 1"));
        game.Click("ВЕРНУТЬСЯ К ДОСЬЕ");
        Assert.True(game.Shows("Всего: 2"));
        game.Click("ЗАКРЫТЬ");
        Assert.False(game.Shows("ДОСЬЕ ПО ДЕЛУ № 14-07"));
        Assert.True(game.Button("ДОСЬЕ").Enabled);
    }

    [Fact]
    public void FinalMemoryTakesOnlyTheTrueKillerAndEndsTheCase()
    {
        // The positional arguments set phone, crime, interrogation and ready to true in memory 4.
        Game game = new Game(Game.SaveOf(4, Office, true, true, true, true));
        game.Click("ПРОДОЛЖИТЬ");
        game.Click("ДОСЬЕ");
        // Finishing with the suspect the save selects (selectedSuspect 0) is refused, and the test
        // then picks Алексей Воронцов.
        game.Click("ЗАВЕРШИТЬ ДОСЬЕ");
        Assert.True(game.Shows("Нет. Ты снова пытаешься закончить дело чужим именем."));
        game.FinishDialogue();
        game.Click("Алексей Воронцов");
        game.Click("ЗАВЕРШИТЬ ДОСЬЕ");
        game.FinishDialogue();
        Assert.True(game.Shows("01:46") && game.Shows("Ending"));
        Assert.True(game.Played("ending_ambience") && game.Played("hit"));
        // Eight presses of E page through the ending to ДЕЛО ЗАВЕРШЕНО. One more press returns to
        // the title, and by then the save is gone.
        game.Press(KeyCode.E, 8);
        Assert.True(game.Shows("ДЕЛО ЗАВЕРШЕНО"));
        game.Press(KeyCode.E);
        Assert.True(game.Shows("НАЧАТЬ ДЕЛО"));
        Assert.Null(game.Save);
    }

    [Fact]
    public void ContinueBringsBackTheMemoryThePlaceAndTheEvidence()
    {
        Game game = new Game(Game.SaveOf(3, CrimeScene, phone: true, evidence: 4));
        // The title reports the autosave before anything is clicked.
        Assert.True(game.Shows("Автосохранение найдено"));
        game.Click("ПРОДОЛЖИТЬ");
        Assert.True(game.Shows("Воспоминание 3 / 4") && game.Shows("CrimeScene") && game.Shows("Автосохранение загружено"));
        game.Click("ДОСЬЕ");
        Assert.True(game.Shows("Всего: 4") && game.Shows("Улика 4"));
    }

    [Fact]
    public void RestartAsksFirstAndDeletesTheSaveOnlyWhenConfirmed()
    {
        Game game = new Game(Game.SaveOf(2, Office, phone: true));
        game.Click("НАЧАТЬ ЗАНОВО");
        Assert.True(game.Shows("НАЧАТЬ ЗАНОВО?"));
        game.Click("ОТМЕНА");
        // Cancelling leaves the save at cycle 2.
        Assert.Equal(2, (int)game.Save["cycle"]);
        game.Click("НАЧАТЬ ЗАНОВО");
        game.Click("НАЧАТЬ");
        // Confirming deletes the save and starts a new case at memory 1.
        Assert.Null(game.Save);
        Assert.True(game.Shows("07:43. Я снова уснул за столом.") && game.Shows("Воспоминание 1 / 4"));
    }

    [Fact]
    public void SettingsAreKeptAndShownAgain()
    {
        Game game = new Game();
        game.Click("НАСТРОЙКИ");
        // In full screen the window-size button is disabled.
        Assert.False(game.Button("РАЗМЕР ОКНА: 1600 × 900").Enabled);
        // Slider 1 set to 0.3 is what later appears as 30% and as the Music float 0.3 in the
        // prefs.
        Assert.True(PlayerLoop.Slide(1, 0.3f));
        game.Frame();
        CaseGame root = Object.FindAnyObjectByType<CaseGame>();
        // The private gameFont is read by reflection so that, after slider 4 goes to 1.2 (shown as
        // 120%), the test can check the same font object is still in use.
        FieldInfo font = typeof(CaseGame).GetField("gameFont", BindingFlags.NonPublic | BindingFlags.Instance);
        object firstFont = font.GetValue(root);
        Assert.True(PlayerLoop.Slide(4, 1.2f));
        game.Frame();
        Assert.True(game.Shows("120%"));
        Assert.Same(firstFont, font.GetValue(root));
        // Switching to windowed mode enables the size button and calls SetResolution, which the
        // stub records as "1600 x 900 Windowed".
        game.Click("РЕЖИМ: ПОЛНЫЙ ЭКРАН");
        Assert.True(game.Shows("30%") && game.Button("РАЗМЕР ОКНА: 1600 × 900").Enabled);
        Assert.Contains("1600 x 900 Windowed", PlayerLoop.Resolutions);
        // Applying writes Music as a float and Fullscreen as the int 0 into the prefs file.
        game.Click("ПРИМЕНИТЬ");
        Assert.Equal(0.3f, (float)game.Prefs["Floats"]["UnfinishedCase.Settings.Music"], 2);
        Assert.Equal(0, (int)game.Prefs["Ints"]["UnfinishedCase.Settings.Fullscreen"]);

        // A second Game on the same prefs file has to show the values that were kept.
        game = new Game(prefsFile: game.PrefsFile);
        game.Click("НАСТРОЙКИ");
        Assert.True(game.Shows("30%") && game.Shows("РЕЖИМ: ОКНО"));
    }

    [Fact]
    public void ControlsOpenFromTheTitleAndFromThePauseAndReturn()
    {
        Game game = new Game(Game.SaveOf(1, Office, phone: true));
        game.Click("УПРАВЛЕНИЕ");
        // The whole controls text is compared exactly, including its blank lines.
        Assert.True(game.Shows("A / D или ← / → — идти\n\nE, Space или Enter — взаимодействовать и продолжать диалог\n\nМышь — работа с протоколом и меню\n\nEscape — вернуться назад, закрыть окно или открыть паузу\n\nСохранение происходит автоматически после безопасных сюжетных действий."));
        game.Click("НАЗАД");
        Assert.True(game.Shows("НАЧАТЬ ЗАНОВО"));
        game.Click("ПРОДОЛЖИТЬ");
        // Escape during play opens the pause, and from there the controls return with НАЗАД К
        // ПАУЗЕ instead of НАЗАД.
        game.Press(KeyCode.Escape);
        game.Click("УПРАВЛЕНИЕ");
        game.Click("НАЗАД К ПАУЗЕ");
        Assert.True(game.Shows("В ГЛАВНОЕ МЕНЮ"));
    }

    static Game Walked()
    {
        Game game = new Game();
        game.Click("НАЧАТЬ ДЕЛО");
        game.FinishDialogue();
        game.Hold(KeyCode.D, 0.5f);
        // Walking does not autosave, so the save still holds a position below 0.2. The pause tests
        // check that pausing then writes the walked position above 0.3.
        Assert.True((float)game.Save["playerX"] < 0.2f);
        return game;
    }

    [Fact]
    public void PauseSavesAndLeadsToTheTitleOrOutOfTheGame()
    {
        Game game = Walked();
        game.Press(KeyCode.Escape);
        Assert.True(game.Shows("В ГЛАВНОЕ МЕНЮ"));
        Assert.True((float)game.Save["playerX"] > 0.3f);
        game.Click("СОХРАНИТЬ");
        Assert.True(game.Shows("Игра сохранена"));
        game.Click("В ГЛАВНОЕ МЕНЮ");
        Assert.True(game.Button("ПРОДОЛЖИТЬ").Enabled);
        game.Click("ПРОДОЛЖИТЬ");
        game.Press(KeyCode.Escape);
        game.Click("ВЫЙТИ ИЗ ИГРЫ");
        // Quitting from the pause stops the loop, and the save written by the pause remains.
        Assert.False(PlayerLoop.Running);
        Assert.NotNull(game.Save);
    }

    [Fact]
    public void LosingFocusPausesAndSaves()
    {
        Game game = Walked();
        // Losing focus has to pause and save, just as Escape does.
        PlayerLoop.Focus(false);
        game.Frame();
        Assert.True(game.Shows("В ГЛАВНОЕ МЕНЮ"));
        Assert.True((float)game.Save["playerX"] > 0.3f);
    }

    [Fact]
    public void TheOfficeHoldsThePlayerUntilThePhoneAndInMemoryFourTheDrawer()
    {
        Game game = new Game();
        game.Click("НАЧАТЬ ДЕЛО");
        game.FinishDialogue();
        game.Use(KeyCode.D, "выйти из кабинета");
        game.Wait(0.5f);
        // Before the phone is answered, the exit is refused and the player stays in the office.
        Assert.True(game.Shows("Сначала ответьте на звонок") && game.Shows("Office"));

        // In memory 4 the exit also waits for the drawer, which lies to the left.
        game = new Game(Game.SaveOf(4, Office, phone: true));
        game.Click("ПРОДОЛЖИТЬ");
        game.Use(KeyCode.D, "выйти из кабинета");
        game.Wait(0.5f);
        Assert.True(game.Shows("Сначала проверьте ящик стола") && game.Shows("Office"));
        game.Use(KeyCode.A, "осмотреть ящик стола");
        game.FinishDialogue();
        game.Use(KeyCode.D, "выйти из кабинета");
        game.Wait(0.5f);
        Assert.True(game.Shows("CrimeScene"));
    }

    [Fact]
    public void CrimeSceneAndInterrogationHoldThePlayerUntilDone()
    {
        Game game = new Game(Game.SaveOf(1, CrimeScene, phone: true));
        game.Click("ПРОДОЛЖИТЬ");
        game.Use(KeyCode.A, "покинуть дом");
        game.Wait(0.5f);
        Assert.True(game.Shows("Осмотр ещё не завершён") && game.Shows("CrimeScene"));

        game = new Game(Game.SaveOf(1, Interrogation, phone: true, crime: true));
        game.Click("ПРОДОЛЖИТЬ");
        game.Use(KeyCode.A, "вернуться в кабинет");
        game.Wait(0.5f);
        Assert.True(game.Shows("Поговорите с Виктором и Михаилом") && game.Shows("Interrogation"));
    }

    [Fact]
    public void CrimeSceneCompletesWhicheverClueComesLast()
    {
        // body_c1 and detective_crime_c1 are already done, so the desk, reached last, completes
        // the scene even though it is not the final clue in walking order.
        Game game = new Game(Game.SaveOf(1, CrimeScene, true, false, false, false, 0, "body_c1", "detective_crime_c1"));
        game.Click("ПРОДОЛЖИТЬ");
        game.Use(KeyCode.A, "осмотреть фотографию");
        game.FinishDialogue();
        game.Use(KeyCode.D, "осмотреть стол");
        game.FinishDialogue();
        Assert.True(game.Shows("Осмотр завершён. Отправляйтесь на допрос"));
    }

    [Fact]
    public void DialogueCanNeitherBeSkippedNorSaved()
    {
        Game game = new Game();
        game.Click("НАЧАТЬ ДЕЛО");
        // During the intro dialogue, Escape only shows a notice, and losing focus neither pauses
        // nor writes a save.
        game.Press(KeyCode.Escape);
        Assert.True(game.Shows("Сюжетный диалог нельзя пропустить через Escape"));
        Assert.False(game.Shows("В ГЛАВНОЕ МЕНЮ"));
        PlayerLoop.Focus(false);
        game.Frame();
        Assert.False(game.Shows("В ГЛАВНОЕ МЕНЮ"));
        Assert.Null(game.Save);
    }

    [Fact]
    public void BrokenSaveIsDeletedForANewGame()
    {
        // The seeded save "{broken" is not valid JSON. Continuing deletes it and starts a new case
        // with a notice.
        Game game = new Game("{broken");
        game.Click("ПРОДОЛЖИТЬ");
        Assert.True(game.Shows("07:43. Я снова уснул за столом.") && game.Shows("Повреждённое сохранение удалено"));
        Assert.Null(game.Save);
    }

    [Fact]
    public void WrongSuspectInMemoryTwoKeepsTheMemory()
    {
        Game game = new Game(Game.SaveOf(2, Office, true, true, true, true));
        game.Click("ПРОДОЛЖИТЬ");
        game.Click("ДОСЬЕ");
        // A wrong suspect in memory 2 is rejected after closing the dossier, and the memory stays
        // at 2.
        game.Click("Неизвестное лицо");
        game.Click("ПРОДОЛЖИТЬ");
        game.Click("ЗАКРЫТЬ");
        Assert.True(game.Shows("Эта версия пока не выдерживает проверку уликами") && game.Shows("Воспоминание 2 / 4"));
    }

    /// <summary>
    /// Memory 1 starts no heartbeat, memory 2 starts heartbeat and memory 4 starts heartbeat_fast.
    /// </summary>
    [Theory]
    [InlineData(1, CrimeScene, "crime_ambience", null)]
    [InlineData(2, Interrogation, "interrogation_ambience", "heartbeat")]
    [InlineData(4, CrimeScene, "crime_ambience", "heartbeat_fast")]
    public void EachPlaceHasItsAmbienceAndTheHeartbeatBeatsFromMemoryTwo(int cycle, int place, string ambience, string heartbeat)
    {
        Game game = new Game(Game.SaveOf(cycle, place, phone: true));
        game.Click("ПРОДОЛЖИТЬ");
        // An extra frame lets the place start its sounds after continuing.
        game.Frame();
        Assert.True(game.Played(ambience));
        // Either heartbeat clip counts, so the test fails if memory 1 starts one or if a later
        // memory starts none.
        Assert.Equal(heartbeat != null, game.Played("heartbeat") || game.Played("heartbeat_fast"));
        if (heartbeat != null) Assert.True(game.Played(heartbeat));
    }
}
