// Unity の UI と TextMeshPro の代役 (stand-in): Game.cs が呼ぶメンバーだけ。
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private List<System.Action> listeners = new List<System.Action>();

        public void AddListener(System.Action call)
        {
            listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (System.Action call in listeners.ToArray())
            {
                call();
            }
        }

        internal UnityEvent Copy()
        {
            return new UnityEvent { listeners = new List<System.Action>(listeners) };
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<System.Action<T0>> listeners = new List<System.Action<T0>>();

        public void AddListener(System.Action<T0> call)
        {
            listeners.Add(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (System.Action<T0> call in listeners.ToArray())
            {
                call(arg0);
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite;
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
    }

    public class Button : Behaviour
    {
        public UnityEvent onClick = new UnityEvent();
        public ColorBlock colors = new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white };

        // コピーは自分のイベントを持つ
        internal override Component CopyTo(GameObject owner)
        {
            Button copy = (Button)base.CopyTo(owner);
            copy.onClick = onClick.Copy();
            return copy;
        }
    }

    public class Slider : Behaviour
    {
        private float current;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        // 値が変わったときだけ onValueChanged を呼ぶ
        public float value
        {
            get => current;
            set
            {
                // There is no clamping here, unlike Unity, which clamps the value to
                // minValue..maxValue (0..1 by default) before comparing and notifying.
                if (current != value)
                {
                    current = value;
                    onValueChanged.Invoke(value);
                }
            }
        }
    }
}

namespace TMPro
{
    public class TMP_Text : Behaviour
    {
        public string text = "";
        public Color color = Color.white;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
