// The host: plays the Unity engine's part for the scripts in src/. It builds the scene from a JSON
// file (the argument, else the shipped demo.json), runs frames in real time, prints the screen each
// time it settles, and turns typed lines into clicks: a number clicks that button, Enter the screen.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

var scene = Scene.Build(SceneData.Load(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "demo.json")));

var input = new ConcurrentQueue<string>();
new Thread(() =>
{
    string typed;
    while ((typed = Console.ReadLine()) != null) input.Enqueue(typed);
    input.Enqueue(null); // end of input
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
double last = 0;
string shown = null;
while (true)
{
    if (input.TryDequeue(out string line))
    {
        if (line == null) break;
        var buttons = new List<Button>();
        Show(buttons);
        try
        {
            if (line.Trim() == "")
            {
                if (scene.game.gameCanvas.activeSelf) scene.screenButton.onClick.Invoke();
            }
            else if (int.TryParse(line, out int number) && number >= 1 && number <= buttons.Count)
                buttons[number - 1].onClick.Invoke();
        }
        catch (Exception e) { Console.WriteLine(e); }
    }

    double now = clock.Elapsed.TotalSeconds;
    Engine.Frame((float)(now - last));
    last = now;

    if (!Engine.Busy)
    {
        string screen = Show(new List<Button>());
        string sounds = Played("SE", scene.audio.seSource) + Played("Voice", scene.scenario.voiceSource);
        if (screen != shown || sounds != "") Console.Write(screen + sounds);
        shown = screen;
    }
    Thread.Sleep(15);
}

// The screen shown, as text; its buttons, numbered, go into buttons.
string Show(List<Button> buttons)
{
    var canvas = new[] { scene.game.titleCanvas, scene.game.gameCanvas, scene.game.achievementCanvas }
        .FirstOrDefault(c => c.activeSelf);
    var text = new StringBuilder($"\n==== {canvas?.name} ====\n");
    if (canvas != null) Walk(canvas.transform, text, buttons);
    AudioSource bgm = scene.audio.bgmSource;
    if (canvas == scene.game.gameCanvas && bgm.clip != null)
        text.Append($"BGM: {bgm.clip.name} (volume {bgm.volume:0.00}{(bgm.isPlaying ? "" : ", stopped")})\n");
    return text.ToString();
}

void Walk(Transform transform, StringBuilder text, List<Button> buttons)
{
    GameObject shownObject = transform.gameObject;
    if (!shownObject.activeSelf) return;
    var image = transform.GetComponent<Image>();
    if (image != null && image.sprite != null) text.Append($"{shownObject.name}: {image.sprite.name}\n");
    if (transform.GetComponent<Button>() is Button button)
    {
        var label = shownObject.GetComponentInChildren<TextMeshProUGUI>();
        if (label == null) return; // the screen-wide button: Enter clicks it
        buttons.Add(button);
        text.Append($"[{buttons.Count}] {label.text}\n");
        return;
    }
    if (transform.GetComponent<TextMeshProUGUI>() is TextMeshProUGUI shownText)
        text.Append($"{shownObject.name}: {shownText.text}\n");
    foreach (Transform child in transform) Walk(child, text, buttons);
}

// The one-shots that a source played since the last print, with their pitch.
string Played(string title, AudioSource source)
{
    if (source.oneShots.Count == 0) return "";
    string played = string.Join(" ", source.oneShots.Select(shot => $"{shot.clip.name}({shot.pitch:0.0})"));
    source.oneShots.Clear();
    return $"{title}: {played}\n";
}
