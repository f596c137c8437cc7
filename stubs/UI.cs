// A stand-in for the Unity engine's UI (UnityEngine.UI) and TextMesh Pro (TMPro), not Unity itself:
// only the members that src/ and the host call. Nothing is drawn; the host shows the texts and sprites.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UI
{
    public class Image : Component
    {
        public Sprite sprite;
    }

    public class Button : Component
    {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        // Each copy gets its own onClick; listeners added at run time are not copied, as in Unity.
        internal override Component Clone()
        {
            var copy = (Button)base.Clone();
            copy.onClick = new ButtonClickedEvent();
            return copy;
        }

        // Invoke is the click that the host makes.
        public class ButtonClickedEvent
        {
            readonly List<Action> listeners = new List<Action>();
            public void AddListener(Action call) => listeners.Add(call);
            public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
        }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : Component
    {
        public string text;
        public Color color = Color.white;
    }
}
