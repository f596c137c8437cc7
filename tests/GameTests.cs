// The jobs of ../shared/jobs.md and the rules they rest on, through the scene as the host builds it.
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Engine and PlayerPrefs are static and shared by every test. xUnit runs the tests of one class
/// one after another, and each Build starts with Engine.NewScene.
/// </summary>
public class GameTests
{
    // Each run starts with no saved endings; each test's endings have their own IDs.
    static GameTests() => File.Delete(Path.Combine(System.AppContext.BaseDirectory, "PlayerPrefs.json"));

    /// <summary>
    /// Start has both a nextNodeID and two choices, which lets the tests check that choices hold
    /// back the screen click. Its text is two characters long.
    /// </summary>
    const string ChoiceNodes = """
        {"nodeID":"Start","speakerName":"Hana","text":"ab","nextNodeID":"Y","choices":[
            {"choiceText":"x","nextNodeID":"X"},{"choiceText":"y","nextNodeID":"Y"}]},
        {"nodeID":"X","speakerName":"Xo","text":"xx"},{"nodeID":"Y","speakerName":"Yo","text":"yy"}
        """;

    /// <summary>
    /// Wraps nodes into the demoScenario nodes array. more is pasted after that array inside the
    /// top-level object, so it must begin with a comma. With $$, {{nodes}} is interpolated and
    /// single braces stay literal: nodes {"nodeID":"Start","text":"a"} gives
    /// {"demoScenario":{"nodes":[{"nodeID":"Start","text":"a"}]}}.
    /// </summary>
    static Scene Build(string nodes, string more = "")
    {
        var scene = Scene.Build(SceneData.Parse($$"""{"demoScenario":{"nodes":[{{nodes}}]}{{more}}}"""));
        // Runs one frame, so the components' Start messages fire before a test clicks anything.
        Run(0);
        return scene;
    }

    static Scene Play(string nodes, string more = "")
    {
        var scene = Build(nodes, more);
        // Clicks with no frame afterwards, so callers see only what the click does at once.
        scene.startButton.onClick.Invoke();
        return scene;
    }

    static void Run(float seconds)
    {
        // Always runs at least one frame of 1/64 s, then as many as the seconds need, rounded up.
        // Run(0.3f) gives 20 frames (0.3125 s), and Run(2) gives exactly 128. Because 1/64 is
        // exact in binary, Engine.time adds up with no drift.
        do Engine.Frame(1f / 64); while ((seconds -= 1f / 64) > 0);
    }

    static string Message(Scene scene) => scene.scenario.speakerNameText.text + ":" + scene.scenario.messageText.text;

    // The character, background and face sprites shown, "-" for a hidden one.
    static string Sprites(Scene scene) => string.Join(" ",
        new[] { scene.scenario.characterImage, scene.scenario.backgroundImage, scene.scenario.faceIconImage }
            .Select(i => i.gameObject.activeSelf ? i.sprite?.name : "-"));

    /// <summary>
    /// Destroyed buttons leave choicesPanel only at the end of a frame. A frame must therefore pass
    /// after a choice is clicked before this array shrinks.
    /// </summary>
    static Button[] Choices(Scene scene) =>
        scene.scenario.choicesPanel.transform.Cast<Transform>().Select(t => t.GetComponent<Button>()).ToArray();

    static string[] Played(AudioSource source) => source.oneShots.Select(s => $"{s.clip.name}@{s.pitch}").ToArray();

    static bool[] Shown(Scene scene) =>
        new[] { scene.game.titleCanvas, scene.game.gameCanvas, scene.game.achievementCanvas }.Select(c => c.activeSelf).ToArray();

    [Fact]
    public void The_title_shows_alone_on_start()
    {
        Assert.Equal(new[] { true, false, false }, Shown(Build("""{"nodeID":"Start","text":"a"}""")));
    }

    [Fact]
    public void Start_plays_the_demo_scenario_from_startNodeID()
    {
        var scene = Build("""{"nodeID":"Start","text":"a"},{"nodeID":"B","speakerName":"Bo","text":"b"}""");
        scene.scenario.startNodeID = "B";
        scene.startButton.onClick.Invoke();
        Assert.Equal(new[] { false, true, false }, Shown(scene));
        Assert.Equal("Bo:b", Message(scene));
    }

    [Fact]
    public void A_node_shows_its_speaker_typed_text_sprites_bgm_and_se()
    {
        var scene = Build("""
            {"nodeID":"Start","speakerName":"Hana","text":"abcd","characterImage":{"name":"hana"},
             "backgroundImage":{"name":"room"},"faceImage":{"name":"face"},"bgm":{"name":"song"},
             "se":{"name":"door"},"nextNodeID":"N"},
            {"nodeID":"N","speakerName":"Taro","text":"e"}
            """);
        scene.scenario.textSpeed = 0.25f;
        scene.startButton.onClick.Invoke();
        // The first character shows at the click, because StartCoroutine runs the coroutine to its
        // first yield.
        Assert.Equal("Hana:a", Message(scene));
        // Twenty frames (0.3125 s) cover one 0.25 s wait but not two, so exactly one more
        // character appears.
        Run(0.3f);
        Assert.Equal("Hana:ab", Message(scene));
        Run(2);
        Assert.Equal("Hana:abcd", Message(scene));
        Assert.Equal("hana room face", Sprites(scene));
        AudioSource bgm = scene.audio.bgmSource;
        Assert.Equal(("song", 0.5f, true), (bgm.clip.name, bgm.volume, bgm.isPlaying));
        Assert.Equal(new[] { "door@1" }, Played(scene.audio.seSource));

        scene.screenButton.onClick.Invoke();
        Run(1);
        Assert.Equal("Taro:e", Message(scene));
        // Node N names no character or face, so those images are hidden while the background
        // stays.
        Assert.Equal("- room -", Sprites(scene));
        Assert.Equal(("song", 0.5f), (bgm.clip.name, bgm.volume));
    }

    [Fact]
    public void Voice_blips_sound_while_typing_but_not_for_spaces()
    {
        var scene = Play("""{"nodeID":"Start","speakerName":"Taro","text":"a b\nc　d"}""", ""","genericVoiceBlips":[{"name":"g"}]""");
        Run(1);
        // The text has seven characters. The space, the newline and the full-width space give no
        // blip, which leaves four.
        Assert.Equal(new[] { "g@1", "g@1", "g@1", "g@1" }, Played(scene.scenario.voiceSource));
    }

    [Fact]
    public void The_speaker_profile_punctuation_and_blipFrequency_choose_the_blips()
    {
        var scene = Build("""{"nodeID":"Start","speakerName":"Hana","text":"aaa！？"}""", """
            ,"genericVoiceBlips":[{"name":"g"}],"exclamationSE":{"name":"ex"},
            "voiceProfiles":[{"characterName":"Hana","voiceBlips":[{"name":"h"}]}]
            """);
        scene.scenario.blipFrequency = 2;
        scene.startButton.onClick.Invoke();
        Run(1);
        // Hana's profile blip h replaces the generic g. With blipFrequency 2, the three a's give
        // two blips. The ！ plays exclamationSE at pitch 1.2, and the ？, with no questionSE set,
        // plays a Hana blip at 1.3.
        Assert.Equal(new[] { "h@1", "h@1", "ex@1.2", "h@1.3" }, Played(scene.scenario.voiceSource));
    }

    [Fact]
    public void A_click_shows_the_whole_line_then_goes_to_the_next_node()
    {
        var scene = Play("""{"nodeID":"Start","speakerName":"A","text":"abcdef","nextNodeID":"B"},{"nodeID":"B","speakerName":"B","text":"xyz"}""");
        // The first click, made while typing, completes the line. The pause shows that it does not
        // also advance. The second click then moves to B and types its first character.
        scene.screenButton.onClick.Invoke();
        Assert.Equal("A:abcdef", Message(scene));
        Run(0.2f);
        Assert.Equal("A:abcdef", Message(scene));
        scene.screenButton.onClick.Invoke();
        Assert.Equal("B:x", Message(scene));
    }

    [Fact]
    public void The_screen_click_waits_on_a_node_with_choices_or_no_next_node()
    {
        var scene = Play(ChoiceNodes);
        Run(1);
        scene.screenButton.onClick.Invoke();
        // Choices exist, so the click stays on Start despite its nextNodeID.
        Assert.Equal("Hana:ab", Message(scene));

        scene = Play("""{"nodeID":"Start","speakerName":"A","text":"a","nextNodeID":""},{"nodeID":"","text":"z"}""");
        Run(1);
        scene.screenButton.onClick.Invoke();
        Assert.Equal("A:a", Message(scene));
    }

    [Fact]
    public void Choices_show_after_the_line_and_each_leads_to_its_own_node()
    {
        var scene = Play(ChoiceNodes);
        Assert.False(scene.scenario.choicesPanel.activeSelf);
        Run(1);
        Assert.Equal(new[] { "x", "y" }, Choices(scene).Select(b => b.gameObject.GetComponentInChildren<TextMeshProUGUI>().text));
        Choices(scene)[1].onClick.Invoke();
        // This frame lets the old choice buttons, destroyed at its end, leave the panel.
        Run(0);
        Assert.Equal("Yo:y", Message(scene));
        Assert.Empty(Choices(scene));
    }

    [Fact]
    public void An_ending_unlocks_its_achievement_and_returns_to_the_title_after_2s()
    {
        var scene = Play("""{"nodeID":"Start","text":"e","isEnding":true,"achievementID":"T_END"}""");
        Run(0.1f);
        Assert.True(scene.achievements.IsUnlocked("T_END"));
        // Run(0.1f) and Run(1.8f) add up to 123 frames, about 1.92 s, which is still before the
        // return. The next 13 frames pass 2 s.
        Run(1.8f);
        Assert.Equal(new[] { false, true, false }, Shown(scene));
        Run(0.2f);
        Assert.Equal(new[] { true, false, false }, Shown(scene));
    }

    [Fact]
    public void An_ending_with_an_empty_achievementID_saves_nothing()
    {
        Play("""{"nodeID":"Start","text":"e","isEnding":true,"achievementID":""}""");
        Run(0.1f);
        Assert.Equal(0, PlayerPrefs.GetInt("", 0));
    }

    [Fact]
    public void The_achievement_list_marks_unlocked_and_locked_endings_each_time_it_opens()
    {
        var scene = Play("""{"nodeID":"Start","text":"e","isEnding":true,"achievementID":"L_PARK"}""",
            ""","allEndings":[{"achievementID":"L_PARK","displayName":"Park"},{"achievementID":"L_HOME","displayName":"Home"}]""");
        // Three seconds give the ending time to unlock L_PARK and return to the title before the
        // list opens.
        Run(3);
        var rows = scene.game.achievementCanvas.GetComponent<AchievementUI>().listContainer;
        for (int i = 0; i < 2; i++)
        {
            scene.achievementsButton.onClick.Invoke();
            Run(0);
            // Both openings show the same two rows, in allEndings order. This shows the list is
            // rebuilt rather than added to, and that the locked ending shows ??? in gray.
            Assert.Equal(new[] { ("【達成】 Park", Color.white), ("【未解放】 ???", Color.gray) },
                rows.Cast<Transform>().Select(t => t.GetComponent<TextMeshProUGUI>()).Select(t => (t.text, t.color)));
            scene.backButton.onClick.Invoke();
            Assert.Equal(new[] { true, false, false }, Shown(scene));
        }
    }

    [Fact]
    public void StopBGM_fades_out_then_stops()
    {
        var scene = Play("""{"nodeID":"Start","text":"a","bgm":{"name":"song"}}""");
        Run(2);
        scene.audio.StopBGM();
        Run(0.5f);
        // The scene's BGM plays at volume 0.5. After 0.5 s of fade, half of that remains and the
        // source still plays; after 1.1 s it is silent and stopped.
        Assert.Equal((0.25f, true), (scene.audio.bgmSource.volume, scene.audio.bgmSource.isPlaying));
        Run(0.6f);
        Assert.Equal((0f, false), (scene.audio.bgmSource.volume, scene.audio.bgmSource.isPlaying));
    }

    [Fact]
    public void PlayBGM_keeps_the_clip_already_playing()
    {
        var scene = Play("""{"nodeID":"Start","text":"a","bgm":{"name":"song"},"nextNodeID":"B"},{"nodeID":"B","text":"b","bgm":{"name":"song"}}""");
        Run(2);
        scene.screenButton.onClick.Invoke();
        Run(0.5f);
        // Through the Asset cache, both nodes' song is one AudioClip, and the volume stays 0.5
        // after the click.
        Assert.Equal(0.5f, scene.audio.bgmSource.volume);
    }

    [Fact]
    public void The_shipped_demo_loads_from_its_JSON_file_and_plays()
    {
        // This needs demo.json in the output folder, where the host also loads it from.
        var scene = Scene.Build(SceneData.Load(Path.Combine(System.AppContext.BaseDirectory, "demo.json")));
        Run(0);
        scene.startButton.onClick.Invoke();
        Run(3);
        Assert.Equal("ハナ:おはよう！今日は晴れてるね。", Message(scene));
        Assert.Equal(("hana_normal bg_school face_hana", "bgm_morning"), (Sprites(scene), scene.audio.bgmSource.clip.name));
        Assert.Contains("voice_exclaim@1.2", Played(scene.scenario.voiceSource));
    }

    [Fact]
    public void A_node_ID_that_names_no_node_leaves_the_node_as_it_is()
    {
        // The Replace matches only the first choice's "X"}, so that choice now leads to Missing.
        // Node X keeps its ID.
        var scene = Play(ChoiceNodes.Replace("\"X\"}", "\"Missing\"}"));
        Run(1);
        Choices(scene)[0].onClick.Invoke();
        Run(0);
        scene.screenButton.onClick.Invoke();
        // The unknown target left Start and its choices in place, so the second choice still
        // works.
        Assert.Equal("Hana:ab", Message(scene));
        Choices(scene)[1].onClick.Invoke();
        Assert.Equal("Yo:y", Message(scene));
    }

    [Fact]
    public void A_bang_or_question_with_no_blips_types_on_to_the_end()
    {
        // Hana's profile has an empty blip list, and no exclamation or question SE is set.
        var scene = Play("""{"nodeID":"Start","speakerName":"Hana","text":"a！b？c"}""",
            ""","voiceProfiles":[{"characterName":"Hana","voiceBlips":[]}]""");
        Run(1);
        Assert.Equal("Hana:a！b？c", Message(scene));
        Assert.Empty(Played(scene.scenario.voiceSource));
    }
}
