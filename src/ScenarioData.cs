/*
 * Serializable data for a branching script. A ScriptableObject asset holds a list of nodes, and
 * each node has a speaker, text, images, audio, a next node ID, a list of choices, and an ending
 * flag with an achievement ID.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class ChoiceData
{
    public string choiceText;     // ボタンに出す文章
    public string nextNodeID;     // 選んだら飛ぶ先のID
}

[System.Serializable]
public class ScenarioNode
{
    public string nodeID;
    public string speakerName;    // 話者の名前
    [TextArea(3, 5)]
    public string text;           // 本文

    public Sprite characterImage; // Unityスプライト
    public Sprite backgroundImage;// 背景のスプライト

    public Sprite faceImage; // UIの顔アイコン用

    public AudioClip bgm;
    public AudioClip se;

    public string nextNodeID;     // 自動で次に進むノードのID（選択肢があるときは使わない）
    public List<ChoiceData> choices = new List<ChoiceData>(); // 選択肢リスト

    public bool isEnding;         // エンディング到達フラグ
    public string achievementID;  // エンディング名など
}

[CreateAssetMenu(fileName = "NewScenarioData", menuName = "ADV/Scenario Data")]
public class ScenarioData : ScriptableObject
{
    public List<ScenarioNode> nodes = new List<ScenarioNode>();

    // IDからノードを探すメソッド
    public ScenarioNode GetNodeByID(string id)
    {
        // Find returns the first node with a matching ID, so later duplicates are unreachable; an
        // unknown ID gives null.
        return nodes.Find(n => n.nodeID == id);
    }
}
