/*
 * Marks endings as unlocked by storing 1 in PlayerPrefs under the ending's ID and reads that flag
 * back, while allEndings holds the list that AchievementUI walks to build its screen.
 */
using System.Collections.Generic;
using UnityEngine;

// 全てのエンディングの情報を一元管理するデータ構造
[System.Serializable]
public class EndingInfo
{
    public string achievementID;
    public string displayName;  // 実績一覧画面で表示する名前
}

public class AchievementManager : MonoBehaviour
{
    public static AchievementManager Instance;

    [Header("Ending Master Data")]
    public List<EndingInfo> allEndings = new List<EndingInfo>(); // 全エンディングの定義を入れる

    void Awake()
    {
        // Only the first instance to wake becomes Instance; later ones stay alive but are not
        // reachable through it.
        if (Instance == null) Instance = this;
    }

    public void UnlockAchievement(string endingId)
    {
        if (string.IsNullOrEmpty(endingId)) return;

        PlayerPrefs.SetInt(endingId, 1); // 1 = 解放済み
        PlayerPrefs.Save();
        Debug.Log("実績解放: " + endingId);
    }

    public bool IsUnlocked(string endingId)
    {
        return PlayerPrefs.GetInt(endingId, 0) == 1;
    }
}
