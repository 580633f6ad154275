/*
 * Builds in code the object tree that Game needs: a Canvas root with score text, a picture that is
 * also the score button, overlay images, item and stage lists with button prefabs kept outside the
 * Canvas, a story panel, a config panel with two sliders, and two audio sources. It also adds
 * three stages' worth of named placeholder sprites and clips, and the story text from
 * StageText.txt. Load ends with one frame so that Game's Start runs with every field already set.
 * Press, Act and Wait then advance time only in fixed 0.02 s frames, so all timing in Game is
 * measured in whole frames.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using System.IO;

// Unity エディタのシーンの代わり: Game と UI をコードで組み立て、人の操作でフレームを進める。
// 絵と音は名前だけの空のプレースホルダー。
public class Scene
{
    public const float frameTime = 0.02f;
    public static readonly Color pink = new Color(1.0f, 0.4f, 0.7f, 1.0f);
    public Game game;
    public Button configButton;
    public Button closeButton;

    // シーンを組み立て、エンジンに Start を呼ばせる
    public static Scene Load()
    {
        // Clears behaviours left by an earlier Load, so that a second scene in the same process
        // does not also start or resume the old Game.
        Engine.Reset();
        Scene scene = new Scene();
        GameObject canvas = new GameObject("Canvas");
        Game game = scene.game = Make("Game", canvas).AddComponent<Game>();
        game.scoreText = Make("Score", canvas).AddComponent<TextMeshProUGUI>();
        game.imageComponent = MakeImage("Picture", canvas, 900, 900);
        // The Button sits on the picture object, so clicking the picture is the score button.
        game.scoreUpdateButton = game.imageComponent.gameObject.AddComponent<Button>();
        game.speechBubbleImageComponent = MakeImage("SpeechBubble", canvas, 200, 150);
        game.onomatopoeiaImageComponent = MakeImage("Onomatopoeia", canvas, 150, 100);
        game.itemListContent = Make("ItemList", canvas).transform;
        game.itemButtonPrefab = MakeButton("ItemButton");
        game.stageListPanel = Make("StageList", canvas);
        game.stageListContent = Make("Content", game.stageListPanel).transform;
        game.stageButtonPrefab = MakeButton("StageButton");
        game.textPanel = Make("TextPanel", canvas);
        game.nameText = Make("Name", game.textPanel).AddComponent<TextMeshProUGUI>();
        game.stageText = Make("Text", game.textPanel).AddComponent<TextMeshProUGUI>();
        game.configPanel = Make("ConfigPanel", canvas);
        scene.configButton = Make("ConfigButton", canvas).AddComponent<Button>();
        scene.configButton.onClick.AddListener(game.OnclickedOpenConfigWindow);
        scene.closeButton = Make("CloseButton", game.configPanel).AddComponent<Button>();
        scene.closeButton.onClick.AddListener(game.OnclickedClosedConfigWindow);
        game.volumeSliderSE = Make("SESlider", game.configPanel).AddComponent<Slider>();
        game.volumeSliderBGM = Make("BGMSlider", game.configPanel).AddComponent<Slider>();
        game.audioSourceSE = Make("SE", canvas).AddComponent<AudioSource>();
        game.audioSourceBGM = Make("BGM", canvas).AddComponent<AudioSource>();

        // 3 ステージ分の素材と、ふきだしを出さない場所 (絵の上の一部)
        game.stageSprites = new Sprite[3];
        game.clickSprites = new Sprite[3];
        game.clickOnomatopoeiaSprites = new Sprite[3];
        game.audioClipSEArray = new AudioClip[3];
        game.audioClipBGMArray = new AudioClip[3];
        game.stageSpeechBubblesList = new List<StageSpeechBubbles>();
        game.noBubbleArea = new GameObject[3];
        for (int i = 0; i < 3; i++)
        {
            game.stageSprites[i] = new Sprite { name = $"stage{i + 1}" };
            game.clickSprites[i] = new Sprite { name = $"click{i + 1}" };
            game.clickOnomatopoeiaSprites[i] = new Sprite { name = $"onomatopoeia{i + 1}" };
            game.audioClipSEArray[i] = new AudioClip { name = $"se{i + 1}" };
            game.audioClipBGMArray[i] = new AudioClip { name = $"bgm{i + 1}" };
            game.stageSpeechBubblesList.Add(new StageSpeechBubbles { speechBubbleImages = new List<Sprite> { new Sprite { name = $"bubble{i + 1}a" }, new Sprite { name = $"bubble{i + 1}b" } } });
            game.noBubbleArea[i] = Make($"NoBubbleArea{i + 1}", canvas);
            // Each area is 250 by 250 and centred on (0, 150), so it spans x from -125 to 125 and
            // y from 25 to 275.
            game.noBubbleArea[i].transform.anchoredPosition = new Vector2(0, 150);
            game.noBubbleArea[i].transform.sizeDelta = new Vector2(250, 250);
        }
        game.blackImage = new Sprite { name = "black" };
        game.prologueImage1 = new Sprite { name = "prologue" };
        game.changedImage = new Sprite { name = "changed" };
        // The story text is read once here; a missing StageText.txt throws from File.ReadAllText
        // and Load fails.
        game.TextFile = new TextAsset(File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "StageText.txt")));

        // With no mouse and no input, this frame only starts behaviours, which is why every field
        // is assigned above it.
        Engine.Frame(frameTime);
        return scene;
    }

    static GameObject Make(string name, GameObject parent)
    {
        GameObject made = new GameObject(name);
        // A null parent leaves the object at the root, as happens for the button prefabs.
        made.transform.SetParent(parent?.transform);
        return made;
    }

    static Image MakeImage(string name, GameObject parent, float width, float height)
    {
        Image image = Make(name, parent).AddComponent<Image>();
        image.gameObject.AddComponent<CanvasGroup>();
        image.gameObject.transform.sizeDelta = new Vector2(width, height);
        return image;
    }

    // Button と子の TextMeshProUGUI
    static GameObject MakeButton(string name)
    {
        GameObject button = Make(name, null);
        button.AddComponent<Button>();
        Make("Text", button).AddComponent<TextMeshProUGUI>();
        return button;
    }

    // 一覧の n 番目 (1 から) のボタン、なければ null
    public static Button Nth(Transform content, int n)
    {
        foreach (Transform child in content)
        {
            // n is counted down once per child, so n = 2 returns the second child; an n of 0 or
            // less never reaches zero and gives null.
            if (--n == 0)
            {
                return child.GetComponent<Button>();
            }
        }
        return null;
    }

    // マウスを押すフレーム (ボタンがあればその onClick も) のあと 0.2 秒
    public void Press(Button button)
    {
        // The onClick runs after Start and before coroutines in that frame, while
        // GetMouseButtonDown(0) is true.
        Engine.Frame(frameTime, true, button == null ? null : button.onClick.Invoke);
        Wait(0.2f);
    }

    // マウスを押さずに何かするフレームのあと 0.2 秒
    public void Act(System.Action action)
    {
        Engine.Frame(frameTime, false, action);
        Wait(0.2f);
    }

    public void Wait(float seconds)
    {
        // Rounding turns seconds into whole frames despite float error: 0.2 s is 10 frames and 4.7
        // s is 235, while anything under 0.01 s runs no frame.
        for (int i = (int)System.Math.Round(seconds / frameTime); i > 0; i--)
        {
            Engine.Frame(frameTime);
        }
    }
}
