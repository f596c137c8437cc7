/*
 * Rebuilds the achievement list each time the panel is enabled. Old rows are cleared, then one row
 * is added per entry in AchievementManager.allEndings. A row shows the display name in white when
 * PlayerPrefs marks it unlocked, and a gray placeholder otherwise.
 */
using UnityEngine;
using TMPro;

public class AchievementUI : MonoBehaviour
{
    [Header("UI References")]
    public Transform listContainer;  // テキストを並べる親オブジェクト (Viewport/Content)
    public GameObject itemPrefab;        // 一行分のテキストプレハブ

    // このパネルが表示される時に実行
    void OnEnable()
    {
        UpdateList();
    }

    public void UpdateList()
    {
        // 1. 古い表示を全部消す
        foreach (Transform child in listContainer)
        {
            Destroy(child.gameObject);
        }

        // The old rows are cleared before this check, so without a manager the list ends up empty.
        if (AchievementManager.Instance == null) return;

        // 2. 全エンディングぶん表示を作る
        foreach (var endingInfo in AchievementManager.Instance.allEndings)
        {
            GameObject newItem = Instantiate(itemPrefab, listContainer);
            // The prefab must carry a TextMeshProUGUI on itself or on a child.
            TextMeshProUGUI textComp = newItem.GetComponentInChildren<TextMeshProUGUI>();

            if (AchievementManager.Instance.IsUnlocked(endingInfo.achievementID))
            {
                textComp.text = "【達成】 " + endingInfo.displayName;
                textComp.color = Color.white;
            }
            else
            {
                textComp.text = "【未解放】 ???";
                textComp.color = Color.gray;
            }
        }
    }
}
