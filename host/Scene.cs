// The host's scene: what the Unity editor would hold (the game's objects, their components and the
// values set in the inspector), built with the real classes of src/. The host and the tests use it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The inspector data of one JSON file: the demo scenario, the endings and the voice settings.
public class SceneData
{
    /// <summary>
    /// Each field is filled from the JSON key of exactly the same name. The serializer matches
    /// case-sensitively by default. A missing key leaves demoScenario and the clips null, and the
    /// two lists empty, because their initializers run before reading.
    /// </summary>
    public ScenarioData demoScenario;
    public List<EndingInfo> allEndings = new List<EndingInfo>();
    public AudioClip[] genericVoiceBlips;
    public List<CharacterVoiceProfile> voiceProfiles = new List<CharacterVoiceProfile>();
    public AudioClip exclamationSE;
    public AudioClip questionSE;

    public static SceneData Load(string path) => Parse(File.ReadAllText(path));

    /// <summary>
    /// IncludeFields lets the serializer fill public fields, which these types use instead of
    /// properties. New options and converters are made on each call, so a name shared by two Parse
    /// calls gives two separate assets.
    /// </summary>
    public static SceneData Parse(string json) => JsonSerializer.Deserialize<SceneData>(json,
        new JsonSerializerOptions { IncludeFields = true, Converters = { new Asset<Sprite>(), new Asset<AudioClip>() } });

    // A sprite or clip is a blank placeholder known by its name, {"name": "..."}; one name is one asset.
    class Asset<T> : JsonConverter<T> where T : UnityEngine.Object, new()
    {
        readonly Dictionary<string, T> assets = new Dictionary<string, T>();

        public override T Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            // Reading the whole value as a JsonElement moves the reader past the object, as Read
            // must. An object with no name property throws, and the whole parse fails.
            string name = JsonSerializer.Deserialize<JsonElement>(ref reader).GetProperty("name").GetString();
            // The first {"name":"song"} creates the clip, and a second returns that same object.
            // Code that compares clips by reference therefore sees both nodes' song as one.
            if (!assets.TryGetValue(name, out T asset)) assets[name] = asset = new T { name = name };
            return asset;
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
            throw new NotSupportedException();
    }
}

public class Scene
{
    public GameManager game;
    public ScenarioManager scenario;
    public AudioManager audio;
    public AchievementManager achievements;
    public Button startButton, achievementsButton, backButton, screenButton;

    /// <summary>
    /// Engine.NewScene comes first, so the objects, coroutines, invokes and pending Start calls of
    /// an earlier build are dropped before this one registers its own. AddComponent sends Awake and
    /// OnEnable at once, before any field below is set. Only Start, sent on the first Engine.Frame,
    /// sees the finished wiring.
    /// </summary>
    public static Scene Build(SceneData data)
    {
        Engine.NewScene();
        var managers = new GameObject("Managers");
        var scene = new Scene
        {
            game = managers.AddComponent<GameManager>(),
            scenario = managers.AddComponent<ScenarioManager>(),
            audio = managers.AddComponent<AudioManager>(),
            achievements = managers.AddComponent<AchievementManager>(),
        };
        scene.audio.bgmSource = Add<AudioSource>("BGM", managers);
        scene.audio.seSource = Add<AudioSource>("SE", managers);
        scene.achievements.allEndings = data.allEndings;

        ScenarioManager scenario = scene.scenario;
        scenario.demoScenario = data.demoScenario;
        scenario.voiceSource = Add<AudioSource>("Voice", managers);
        scenario.genericVoiceBlips = data.genericVoiceBlips;
        scenario.voiceProfiles = data.voiceProfiles;
        scenario.exclamationSE = data.exclamationSE;
        scenario.questionSE = data.questionSE;

        // Title and Game are both active when built. The canvas state after the first frame is
        // checked by the tests, not set here.
        var title = new GameObject("Title");
        scene.startButton = AddButton("Start", title, scene.game.StartGame);
        scene.achievementsButton = AddButton("Achievements", title, scene.game.ShowAchievements);

        var game = new GameObject("Game");
        scenario.backgroundImage = Add<Image>("Background", game);
        scenario.characterImage = Add<Image>("Character", game);
        scenario.faceIconImage = Add<Image>("Face", game);
        scenario.speakerNameText = Add<TextMeshProUGUI>("Speaker", game);
        scenario.messageText = Add<TextMeshProUGUI>("Message", game);
        scenario.choicesPanel = Child("Choices", game);
        // It gets no label child, so Program's Walk gives it no number and only Enter clicks it.
        scene.screenButton = Add<Button>("Screen", game); // 画面全体のボタン
        scene.screenButton.onClick.AddListener(scenario.OnScreenClicked);
        // This is a root object outside every canvas, so the host never prints it. It is built
        // with no listener because Button.Clone gives each copy an empty onClick anyway.
        scenario.choiceButtonPrefab = AddButton("Choice", null, null).gameObject;

        // AchievementUI.OnEnable reads listContainer, so the canvas stays closed until it is wired.
        var list = new GameObject("Achievements");
        // GameObject.Add sends OnEnable only when activeInHierarchy is true. Switching the object
        // off first keeps AchievementUI and the Back button from getting that message during the
        // build.
        list.SetActive(false);
        var achievementUI = list.AddComponent<AchievementUI>();
        achievementUI.listContainer = Child("List", list).transform;
        achievementUI.itemPrefab = Add<TextMeshProUGUI>("Row", null).gameObject;
        scene.backButton = AddButton("Back", list, scene.game.ShowTitle);

        scene.game.scenarioManager = scenario;
        scene.game.titleCanvas = title;
        scene.game.gameCanvas = game;
        scene.game.achievementCanvas = list;
        return scene;
    }

    /// <summary>
    /// Setting parent appends to the parent's children, so children keep their creation order,
    /// which is the order Walk prints them and numbers buttons. A null parent leaves a root object.
    /// </summary>
    static GameObject Child(string name, GameObject parent)
    {
        var child = new GameObject(name);
        child.transform.parent = parent?.transform;
        return child;
    }

    static T Add<T>(string name, GameObject parent) where T : Component, new() =>
        Child(name, parent).AddComponent<T>();

    // A button with its label as a TextMeshProUGUI child.
    static Button AddButton(string label, GameObject parent, Action onClick)
    {
        // The button's object takes the label as its name, e.g. "Start", and holds a child named
        // Label.
        var button = Add<Button>(label, parent);
        Add<TextMeshProUGUI>("Label", button.gameObject).text = label;
        if (onClick != null) button.onClick.AddListener(onClick);
        return button;
    }
}
