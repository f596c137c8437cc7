/*
 * Drives the scenario. StartScenario selects the demo data and jumps to startNodeID. GoToNode
 * shows a node's speaker, images, music and effect, picks the voice blips for that speaker, clears
 * old choices and starts a typing coroutine. TypeText adds one character every textSpeed seconds
 * and plays a blip for each visible character, with a special pitch and clip for ! and ?.
 * FinishTyping writes the full text, then either unlocks the ending's achievement and schedules a
 * return to the title, or shows choice buttons. OnScreenClicked first skips the typing, and on a
 * later click follows nextNodeID when the node has no choices and is not an ending.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

[System.Serializable]
public class CharacterVoiceProfile
{
    /// <summary>
    /// Compared with the node's speakerName by exact string equality.
    /// </summary>
    public string characterName;       // 限定声のキャラ名
    public AudioClip[] voiceBlips;     // ブリップ音
}

public class ScenarioManager : MonoBehaviour
{
    [Header("Data")]
    public ScenarioData fullScenario; // まだ未使用
    public ScenarioData demoScenario; // 体験版データ
    /// <summary>
    /// Set only by StartScenario, and GoToNode reads it, so StartScenario must run before any other
    /// navigation.
    /// </summary>
    private ScenarioData currentScenario;

    [Header("UI References")]
    public TextMeshProUGUI speakerNameText;
    public TextMeshProUGUI messageText;
    public Image characterImage;
    public Image backgroundImage;

    public GameObject choicesPanel;       // 選択肢を並べるパネル
    public GameObject choiceButtonPrefab; // 選択肢ボタンのプレハブ
    public Image faceIconImage;

    /// <summary>
    /// Null until the first GoToNode finds a node; FinishTyping and OnScreenClicked both read it.
    /// </summary>
    private ScenarioNode currentNode;
    /// <summary>
    /// True only while TypeText runs; OnScreenClicked uses it to show the full text instead of
    /// advancing.
    /// </summary>
    private bool isTyping = false; // タイピング中フラグ
    private Coroutine typingCoroutine;

    [Header("Settings")]
    public float textSpeed = 0.05f;
    public string startNodeID = "Start"; // シナリオの始まるノード

    [Header("Voice Settings")]
    public AudioSource voiceSource;           // ブリップ音の再生用
    [Range(0f, 1f)] public float voiceVolume = 0.4f; // ブリップ音の音量
    /// <summary>
    /// With blipFrequency 2, normal letters at counts 0, 2 and 4 sound while 1 and 3 stay silent; !
    /// and ? raise the count but are not gated by it.
    /// </summary>
    public int blipFrequency = 1;             // 何文字ごとに鳴らすか（1なら毎文字鳴る）

    public AudioClip exclamationSE;  // あ！専用のブリップ音
    public AudioClip questionSE;     // あ？専用のブリップ音
    [Header("Special Punctuation Voice")] // 感嘆符・疑問符の演出
    public float questionPitch = 1.3f; // あ？の時の音程の高さ
    public float exclamationPitch = 1.2f;

    public List<CharacterVoiceProfile> voiceProfiles = new List<CharacterVoiceProfile>();
    public AudioClip[] genericVoiceBlips; // 限定声の設定がないキャラ用の初期音

    /// <summary>
    /// Chosen per node in GoToNode; it may be null or empty, and TypeText then plays nothing for
    /// normal letters.
    /// </summary>
    private AudioClip[] currentVoiceBlips; // 現在鳴らすブリップ音

    public void StartScenario()
    {
        currentScenario = demoScenario; // 常に体験版データから開始
        Debug.Log("体験版シナリオで開始します"); // 動作確認用の口出し
        // If startNodeID is missing from demoScenario, GoToNode returns early and nothing new is
        // shown.
        GoToNode(startNodeID);
    }

    public void GoToNode(string nodeID)
    {
        // If the ID is not found, the method returns early. The current node, its text, images and
        // typing state stay as they are.
        ScenarioNode nextNode = currentScenario.GetNodeByID(nodeID);

        if (nextNode == null)
        {
            return;
        }
        currentNode = nextNode;

        // 名前と本文をセット
        speakerNameText.text = currentNode.speakerName;
        // messageText.text はタイピング中に少しずつ入れていきます

        // 画像の切り替え処理
        if (currentNode.characterImage != null)
        {
            characterImage.sprite = currentNode.characterImage;
            characterImage.gameObject.SetActive(true);
        }
        else
        {
            characterImage.gameObject.SetActive(false); // 画像なしならキャラを消す
        }

        // With no background sprite the previous background stays, unlike the character image,
        // which is hidden.
        if (currentNode.backgroundImage != null)
        {
            backgroundImage.sprite = currentNode.backgroundImage;
        }

        // The face icon is optional; with no Image assigned, node face sprites are ignored.
        if (faceIconImage != null)
        {
            if (currentNode.faceImage != null)
            {
                faceIconImage.sprite = currentNode.faceImage;
                faceIconImage.gameObject.SetActive(true);
            }
            else
            {
                faceIconImage.gameObject.SetActive(false);
            }
        }

        // BGMの再生
        if (currentNode.bgm != null)
        {
            // PlayBGM ignores a clip that is already playing, so consecutive nodes can name the
            // same track without restarting it; a node without bgm keeps the current music.
            AudioManager.Instance.PlayBGM(currentNode.bgm);
        }

        // ボイスブリップの決定 (プロファイルから検索)
        currentVoiceBlips = genericVoiceBlips; // デフォルトは初期音
        // The first profile whose name matches wins; later profiles with the same name are
        // ignored.
        foreach (var profile in voiceProfiles)
        {
            if (profile.characterName == currentNode.speakerName)
            {
                // A matching profile wins even if its voiceBlips is empty. That silences normal
                // letters, and ! or ? too without a dedicated SE.
                currentVoiceBlips = profile.voiceBlips;
                break;
            }
        }

        // SEの再生
        if (currentNode.se != null)
        {
            AudioManager.Instance.PlaySE(currentNode.se);
        }

        // Choices are removed before typing starts, so buttons from the previous node cannot be
        // clicked during the new text.
        ClearChoices();

        // 前回のコルーチンが動いていたら止める
        if (typingCoroutine != null) StopCoroutine(typingCoroutine);

        // タイピングエフェクト開始
        typingCoroutine = StartCoroutine(TypeText(currentNode.text));
    }

    IEnumerator TypeText(string textToType)
    {
        isTyping = true;
        messageText.text = ""; // 最初は空にする

        // Counts only characters that reach the blip branch, so spaces and newlines do not shift
        // the blipFrequency rhythm.
        int charCount = 0;
        // 通常の文字を打つ前にピッチをリセット
        if (voiceSource != null) voiceSource.pitch = 1.0f;

        foreach (char letter in textToType.ToCharArray())
        {
            // 文字を1つ追加
            messageText.text += letter;

            // ブリップ音
            if (letter != ' ' && letter != '　' && letter != '\n' && voiceSource != null)
            {
                // 全角・半角の「！」か「?」かを判定
                if (letter == '！' || letter == '!' || letter == '？' || letter == '?')
                {
                    if (letter == '！' || letter == '!')
                    {
                        voiceSource.pitch = exclamationPitch;
                        // With no dedicated clip, this uses the first blip, and plays nothing if
                        // currentVoiceBlips is null or empty.
                        AudioClip exclamationClip = exclamationSE != null ? exclamationSE : currentVoiceBlips?.FirstOrDefault();
                        if (exclamationClip != null) voiceSource.PlayOneShot(exclamationClip, voiceVolume);
                    }
                    else if (letter == '？' || letter == '?')
                    {
                        voiceSource.pitch = questionPitch;
                        AudioClip questionClip = questionSE != null ? questionSE : currentVoiceBlips?.FirstOrDefault();
                        if (questionClip != null) voiceSource.PlayOneShot(questionClip, voiceVolume);
                    }
                }
                // 通常の文字
                else if (currentVoiceBlips != null && currentVoiceBlips.Length > 0)
                {
                    if (charCount % blipFrequency == 0) // 負荷軽減
                    {
                        // Undoes a pitch raised by an earlier ! or ? before a normal blip plays.
                        voiceSource.pitch = 1.0f;
                        // Random.Range with int arguments excludes the maximum, so the index runs
                        // from 0 to Length - 1.
                        AudioClip randomBlip = currentVoiceBlips[Random.Range(0, currentVoiceBlips.Length)];
                        voiceSource.PlayOneShot(randomBlip, voiceVolume);
                    }
                }
                charCount++;
            }

            // 1文字ごとに指定秒数待つ
            yield return new WaitForSeconds(textSpeed);
        }

        // Restores normal pitch in case the text ended on ! or ?.
        if (voiceSource != null) voiceSource.pitch = 1.0f;

        // Reached only when typing runs to the end; a click instead stops the coroutine and calls
        // FinishTyping itself, so it runs once either way.
        FinishTyping(); // 終わったら完了処理
    }

    void FinishTyping()
    {
        isTyping = false;
        // Writing the full text makes skipped typing end in the same state as finished typing.
        messageText.text = currentNode.text; // 念のため全文表示

        // --- エンディング到達判定 ---
        if (currentNode.isEnding)
        {
            // 実績をセーブ
            AchievementManager.Instance.UnlockAchievement(currentNode.achievementID);

            // タイトル画面へ戻る
            GameManager.Instance.ReturnToTitleAfterDelay(2.0f);
        }
        else if (currentNode.choices.Count > 0)
        {
            // Ending nodes never show choices because the ending branch is checked first; a node
            // with neither waits for a click.
            ShowChoices();
        }
    }

    void ShowChoices()
    {
        // パネルを表示
        choicesPanel.SetActive(true);

        foreach (var choice in currentNode.choices)
        {
            // ボタンを生成
            GameObject newButton = Instantiate(choiceButtonPrefab, choicesPanel.transform);
            // テキストを設定
            TextMeshProUGUI btnText = newButton.GetComponentInChildren<TextMeshProUGUI>();
            btnText.text = choice.choiceText;

            // クリック処理
            Button btn = newButton.GetComponent<Button>();

            // Each listener captures this string at creation time, so reassigning
            // choice.nextNodeID later does not change where the button leads.
            string nextID = choice.nextNodeID;
            btn.onClick.AddListener(() => OnChoiceSelected(nextID));
        }
    }

    void ClearChoices()
    {
        choicesPanel.SetActive(false);
        // 古いボタンを削除
        foreach (Transform child in choicesPanel.transform)
        {
            Destroy(child.gameObject);
        }
    }

    void OnChoiceSelected(string nextNodeID)
    {
        // 次の話へ進む
        GoToNode(nextNodeID);
    }

    // 画面をクリックした時に呼ばれる
    public void OnScreenClicked()
    {
        // 誤操作防止のチェック！
        // もし「文字が流れている最中（isTyping）」なら、クリックしても絶対に進まないようにブロックする！
        if (isTyping)
        {
            // 文字が流れている最中に、もう一度クリックした時の処理
            // 今のコルーチンを止めて、強制的に全表示状態にする
            StopCoroutine(typingCoroutine);
            // Stopping the coroutine first keeps TypeText from calling FinishTyping a second time
            // later.
            FinishTyping();
            Debug.Log("テキスト送り完了");
            return; // もし isTyping が true ならここから下の処理（次のノードへ進む処理）は実行されない
        }

        // 文字を送り終わっている場合のみ、次に進むかを判定
        if (!currentNode.isEnding && currentNode.choices.Count == 0)
        {
            // Nodes with choices and ending nodes ignore this click; they move on through a choice
            // button or the delayed return to the title.
            if (!string.IsNullOrEmpty(currentNode.nextNodeID))
            {
                // クリックした時のデバッグログ
                Debug.Log("次のノードへ進みます: " + currentNode.nextNodeID);

                // An unknown ID leaves the current node in place, so later clicks retry the same
                // ID.
                GoToNode(currentNode.nextNodeID);
            }
            else
            {
                Debug.LogWarning("nextNodeID が空欄のため進めません！");
            }
        }
    }
}
