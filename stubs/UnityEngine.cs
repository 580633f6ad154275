// Unity の代役 (stand-in): Unity はエンジンごと作り直さない。Game.cs が呼ぶメンバーと、
// ホストがシーンを組み立ててフレームを進めるのに要る分だけを持つ。
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// Every object, components included, keeps its own name here; in Unity a component's name
        /// is its GameObject's name.
        /// </summary>
        public string name { get; set; }

        // prefab を parent の下に深くコピーする (コンポーネント・子・イベントごと)
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = new GameObject(original.name + "(Clone)");
            copy.activeSelf = original.activeSelf;
            copy.components.Clear();
            foreach (Component component in original.components)
            {
                // Copies are shallow and are added without AddComponent, so a copied MonoBehaviour
                // is never registered with Engine and gets no Start or coroutines. References into
                // the original hierarchy are also not redirected to the clones, as Unity does.
                copy.components.Add(component.CopyTo(copy));
            }
            copy.transform = (RectTransform)copy.components[0];
            foreach (Transform child in original.transform)
            {
                Instantiate(child.gameObject, copy.transform);
            }
            copy.transform.SetParent(parent);
            return copy;
        }

        // Unity と同じく、フレームの終わりに消す
        public static void Destroy(Object obj)
        {
            Engine.destroyed.Add(obj);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public RectTransform transform;
        public bool activeSelf { get; internal set; } = true;

        // UI だけのシーンなので、どのオブジェクトも RectTransform を持つ
        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<RectTransform>();
        }

        public void SetActive(bool value)
        {
            // Only a flag: unlike in Unity, an inactive object still gets Start and coroutine
            // steps, and GetComponentInChildren still finds it.
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                Engine.behaviours.Add(behaviour);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            T found = GetComponent<T>();
            foreach (Transform child in transform)
            {
                if (found == null)
                {
                    found = child.gameObject.GetComponentInChildren<T>();
                }
            }
            return found;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        internal virtual Component CopyTo(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public IEnumerator GetEnumerator()
        {
            return children.GetEnumerator();
        }

        internal override Component CopyTo(GameObject owner)
        {
            Transform copy = (Transform)base.CopyTo(owner);
            copy.children = new List<Transform>();
            copy.parent = null;
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;

        // 自分の中心を原点とする大きさの矩形
        public Rect rect => new Rect(sizeDelta / -2f, sizeDelta);
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        private readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal bool started;

        // 最初の yield までその場で進める
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            if (coroutine.Step())
            {
                coroutines.Add(coroutine);
            }
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            coroutine.stopped = true;
            coroutines.Remove(coroutine);
        }

        internal void ResumeCoroutines()
        {
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (!coroutine.stopped && coroutine.Ready() && !coroutine.Step())
                {
                    coroutines.Remove(coroutine);
                }
            }
        }

        // Start や OnApplicationQuit はエンジンが private のまま呼ぶ
        internal void Send(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public sealed class Coroutine
    {
        private readonly IEnumerator routine;
        private object wait;
        private int frame;
        private double until;
        internal bool stopped;

        internal Coroutine(IEnumerator routine)
        {
            this.routine = routine;
        }

        internal bool Step()
        {
            if (!routine.MoveNext())
            {
                return false;
            }
            wait = routine.Current;
            frame = Engine.frameCount;
            if (wait is WaitForSeconds seconds)
            {
                until = Engine.time + seconds.seconds;
            }
            return true;
        }

        // 待ち始めたフレームでは再開しない
        internal bool Ready()
        {
            if (frame >= Engine.frameCount)
            {
                return false;
            }
            if (wait is WaitForSeconds)
            {
                return Engine.time + 1e-4 >= until;
            }
            // Any other yielded value, including null, a Coroutine or an IEnumerator, resumes on
            // the next frame; Unity would wait for a yielded coroutine to finish.
            return !(wait is WaitUntil waitUntil) || waitUntil.predicate();
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class WaitUntil
    {
        internal readonly System.Func<bool> predicate;

        public WaitUntil(System.Func<bool> predicate)
        {
            this.predicate = predicate;
        }
    }

    // ホストの役: Start を呼び、フレームを進め、終了させる
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> destroyed = new List<Object>();
        internal static int frameCount;
        internal static double time;

        // 新しいシーン: 前のシーンの振る舞いを捨てる
        public static void Reset()
        {
            behaviours.Clear();
            destroyed.Clear();
        }

        // 1 フレーム: Start、ホストの入力 (input)、コルーチン、Destroy の順
        public static void Frame(float deltaTime, bool mousePressed = false, System.Action input = null)
        {
            frameCount++;
            time += deltaTime;
            Time.deltaTime = deltaTime;
            Input.mouseButtonDown = mousePressed;
            // Only Start is sent; Awake, Update and other messages are never called as Unity would
            // call them.
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    behaviour.Send("Start");
                }
            }
            input?.Invoke();
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                behaviour.ResumeCoroutines();
            }
            // A destroyed GameObject is only detached from its parent, and its behaviours keep
            // running; Destroy on a component does nothing, whereas Unity removes it.
            foreach (Object obj in destroyed)
            {
                (obj as GameObject)?.transform.SetParent(null);
            }
            destroyed.Clear();
            Input.mouseButtonDown = false;
        }

        internal static void Quit()
        {
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                behaviour.Send("OnApplicationQuit");
            }
            Reset();
        }
    }

    public static class Application
    {
        public static string dataPath { get; set; } = System.AppContext.BaseDirectory;

        public static void Quit()
        {
            // Sends OnApplicationQuit and clears behaviours; the process keeps running, unlike a
            // Unity player, which exits.
            Engine.Quit();
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static bool mouseButtonDown;

        public static bool GetMouseButtonDown(int button)
        {
            return button == 0 && mouseButtonDown;
        }
    }

    // 保存先も画面もないので何もしない
    public static class PlayerPrefs
    {
        /// <summary>
        /// Does nothing; Unity deletes every stored key.
        /// </summary>
        public static void DeleteAll()
        {
        }
    }

    public static class Screen
    {
        public static void SetResolution(int width, int height, bool fullscreen)
        {
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message)
        {
            System.Console.Error.WriteLine("warning: " + message);
        }

        public static void LogError(object message)
        {
            System.Console.Error.WriteLine("error: " + message);
        }
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        // [0, 1): 24 ビットで作るので 1 にはならない
        public static float value => random.Next(1 << 24) / (float)(1 << 24);

        public static float Range(float minInclusive, float maxInclusive)
        {
            // Since value stays below 1, maxInclusive is never returned, while Unity's float Range
            // can return it.
            return minInclusive + value * (maxInclusive - minInclusive);
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            return maxExclusive > minInclusive ? random.Next(minInclusive, maxExclusive) : minInclusive;
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        public static float Sin(float f)
        {
            return (float)System.Math.Sin(f);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);

        public static Vector2 Lerp(Vector2 a, Vector2 b, float t)
        {
            t = t < 0f ? 0f : t > 1f ? 1f : t;
            return new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(Vector2 position, Vector2 size)
        {
            x = position.x;
            y = position.y;
            width = size.x;
            height = size.y;
        }

        public Vector2 size => new Vector2(width, height);

        public bool Contains(Vector2 point)
        {
            return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public class Sprite : Object
    {
    }

    public class AudioClip : Object
    {
    }

    public class TextAsset : Object
    {
        public string text { get; }

        public TextAsset(string text)
        {
            this.text = text;
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    // スピーカーの代わりに、鳴らすものを 1 行書く
    public class AudioSource : Behaviour
    {
        /// <summary>
        /// A plain field here; Unity clamps AudioSource.volume to 0..1.
        /// </summary>
        public float volume = 1f;
        public AudioClip clip;

        public void Play()
        {
            System.Console.WriteLine($"♪ {gameObject.name}: {clip?.name}");
        }

        public void PlayOneShot(AudioClip oneShot)
        {
            System.Console.WriteLine($"♪ {gameObject.name}: {oneShot?.name}");
        }
    }
}
