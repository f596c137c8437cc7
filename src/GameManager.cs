/*
 * Switches between the title, game and achievement canvases by activating exactly one of them.
 * StartGame also starts the scenario, and ScenarioManager calls ReturnToTitleAfterDelay when an
 * ending is reached.
 */
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public static GameManager Instance;

    [Header("Managers")]
    public ScenarioManager scenarioManager;

    [Header("Canvases (UI Panels)")]
    public GameObject titleCanvas;
    public GameObject gameCanvas;
    public GameObject achievementCanvas;

    void Awake()
    {
        if (Instance == null) Instance = this;
    }

    void Start()
    {
        ShowTitle(); // 最初はタイトル画面
    }

    public void ShowTitle()
    {
        titleCanvas.SetActive(true);
        gameCanvas.SetActive(false);
        achievementCanvas.SetActive(false);
    }

    public void StartGame()
    {
        titleCanvas.SetActive(false);
        achievementCanvas.SetActive(false);
        gameCanvas.SetActive(true);
        scenarioManager.StartScenario();
    }

    public void ShowAchievements()
    {
        titleCanvas.SetActive(false);
        gameCanvas.SetActive(false);
        achievementCanvas.SetActive(true);
    }

    public void ReturnToTitleAfterDelay(float delay)
    {
        // Invoke looks the method up by name, so renaming ShowTitle breaks this call without a
        // compile error.
        Invoke("ShowTitle", delay);
    }
}
