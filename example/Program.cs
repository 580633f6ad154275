/*
 * Runs the example scene as a console program: Scene.Load builds the UI and plays its first frame.
 * Each line from standard input is then split into a command word and an optional number, turned
 * into one Scene.Press, Scene.Act or Scene.Wait call, and followed by a printout of what is on
 * screen. A line that matches no command prints the help text and skips the printout. The loop
 * ends at end of input or on a line that trims to "quit", after which Application.Quit runs.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Globalization;

// ゲームの起動: シーンを組み立て、標準入力のコマンド 1 行ごとに操作して画面を表示する
public static class Program
{
    const string help = "commands: click | next | item N | stage N | config | close | se V | bgm V | wait S | quit";

    public static void Main()
    {
        Scene scene = Scene.Load();
        Game game = scene.game;
        Show(scene);
        string line;
        while ((line = System.Console.ReadLine()) != null && line.Trim() != "quit")
        {
            string[] words = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            string command = words.Length > 0 ? words[0] : "";
            // A number counts only when the line has exactly two words and the second one parses
            // with the invariant culture, so "wait 0.5" works in any locale and "item 2 3" gives
            // no number.
            bool hasNumber = float.TryParse(words.Length == 2 ? words[1] : "", NumberStyles.Float, CultureInfo.InvariantCulture, out float number);
            Button button = null;
            if (hasNumber && (command == "item" || command == "stage"))
            {
                // The button is looked up before the command chain. An index with no button (0,
                // negative or past the end) leaves button null and falls through to the help text,
                // and the cast truncates, so "item 2.9" picks item 2.
                button = Scene.Nth(command == "item" ? game.itemListContent : game.stageListContent, (int)number);
            }

            if (words.Length == 1 && command == "click")
            {
                scene.Press(game.scoreUpdateButton);
            }
            else if (words.Length == 1 && command == "next")
            {
                // A mouse-down frame that invokes no onClick.
                scene.Press(null);
            }
            else if (button != null)
            {
                scene.Press(button);
            }
            else if (words.Length == 1 && (command == "config" || command == "close"))
            {
                scene.Press(command == "config" ? scene.configButton : scene.closeButton);
            }
            else if (hasNumber && (command == "se" || command == "bgm"))
            {
                Slider slider = command == "se" ? game.volumeSliderSE : game.volumeSliderBGM;
                // The slider change runs inside an engine frame, after Start and before coroutines
                // resume.
                scene.Act(() => slider.value = number);
            }
            else if (hasNumber && command == "wait")
            {
                scene.Wait(number);
            }
            else
            {
                System.Console.WriteLine(help);
                continue;
            }
            Show(scene);
        }
        Application.Quit();
    }

    // 画面に見えているもの
    static void Show(Scene scene)
    {
        Game game = scene.game;
        System.Console.WriteLine("score: " + game.scoreText.text);
        System.Console.WriteLine("picture: " + game.imageComponent.sprite?.name + Shown("onomatopoeia", game.onomatopoeiaImageComponent) + Shown("bubble", game.speechBubbleImageComponent));
        if (game.textPanel.activeSelf)
        {
            System.Console.WriteLine($"story: [{game.nameText.text}] {OneLine(game.stageText.text)}");
        }
        System.Console.WriteLine("items:" + Buttons(game.itemListContent));
        System.Console.WriteLine("stages:" + Buttons(game.stageListContent));
        string config = game.configPanel.activeSelf ? "open" : "closed";
        System.Console.WriteLine($"config: {config}, SE {game.audioSourceSE.volume:0.##}, BGM {game.audioSourceBGM.volume:0.##} ({game.audioSourceBGM.clip?.name})");
    }

    static string Shown(string label, Image image)
    {
        Vector2 position = image.gameObject.transform.anchoredPosition;
        return image.gameObject.activeSelf ? $", {label} {image.sprite?.name} at ({position.x:0}, {position.y:0})" : "";
    }

    static string OneLine(string text)
    {
        // CRLF is replaced first, so it becomes one space rather than two.
        return text.Replace("\r\n", " ").Replace("\n", " ").Trim();
    }

    // ボタンの文字を番号つきで 1 行ずつ、ピンクのボタンには *
    static string Buttons(Transform content)
    {
        string shown = "";
        int number = 0;
        foreach (Transform child in content)
        {
            Button button = child.GetComponent<Button>();
            // Pink is detected by value equality of the Color struct against Scene.pink.
            string mark = button.colors.normalColor.Equals(Scene.pink) ? "*" : "";
            // Numbers start at 1, matching Scene.Nth and the "item N" and "stage N" commands.
            shown += $"\n  {++number}. {mark}{OneLine(child.gameObject.GetComponentInChildren<TMPro.TMP_Text>().text)}";
        }
        return shown;
    }
}
