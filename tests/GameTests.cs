/*
 * Plays the example scene as a user would, through Scene.Press, Act and Wait, and checks what Game
 * then shows: the opening story, clicks, the shop, timed auto clicks, stage unlocking and
 * switching, the config window, and the save file. Each test object gets a new temp folder as
 * Application.dataPath. Start can seed GameData.json there with a chosen score before loading, and
 * the tests read the same file to check what Game wrote.
 */
using UnityEngine;
using TMPro;
using System.IO;
using System.Linq;
using Xunit;

// エンジンの代役は静的な状態を持つので、テストは並列にしない
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// ../shared/JOBS.md の仕事ごとに、例のシーンを人と同じように操作する
public class GameTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test has its own folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private string SavePath => Path.Combine(folder, "GameData.json");

    // score を渡すと、そのスコアのセーブから始める
    private Scene Start(int? score = null)
    {
        if (score != null)
        {
            // Doubled braces are literal braces, so Start(2) writes a SaveData object with score
            // 2, both volumes at 0.2, an empty items list and no stage fields.
            File.WriteAllText(SavePath, $"{{\"SaveData\":{{\"score\":{score},\"SEVolume\":0.2,\"BGMVolume\":0.2,\"items\":[]}}}}");
        }
        // Set before Load, whose first frame runs Game's Start.
        Application.dataPath = folder;
        return Scene.Load();
    }

    private static void ReadStory(Scene scene)
    {
        // Never ends if the panel stays open.
        while (scene.game.textPanel.activeSelf)
        {
            scene.Press(null);
        }
    }

    private static string[] Texts(Transform content)
    {
        return content.Cast<Transform>().Select(child => child.gameObject.GetComponentInChildren<TMP_Text>().text).ToArray();
    }

    private static Color ColorOf(Transform content, int n)
    {
        return Scene.Nth(content, n).colors.normalColor;
    }

    [Fact]
    public void NewGameStartsWithDefaultsAndTheFirstStory()
    {
        Game game = Start().game;

        Assert.Equal("0", game.scoreText.text);
        Assert.Equal("stage1", game.imageComponent.sprite.name);
        Assert.Equal("bgm1", game.audioSourceBGM.clip.name);
        Assert.Equal(0.2f, game.audioSourceSE.volume);
        Assert.Equal(0.2f, game.volumeSliderBGM.value);
        // Each item label is split on the full-width colon and the スコア suffix is removed, leaving
        // the six prices 5, 100, 5, 5, 20 and 1.
        Assert.Equal(new[] { "5", "100", "5", "5", "20", "1" }, Texts(game.itemListContent).Select(text => text.Split('：')[1].Replace("スコア", "")));
        Assert.Equal(new[] { "ステージ1" }, Texts(game.stageListContent));
        Assert.Equal(Scene.pink, ColorOf(game.stageListContent, 1));
        Assert.True(game.textPanel.activeSelf);
        Assert.Equal("町はずれの小さな店に、今日も朝が来た。", game.stageText.text);
    }

    [Fact]
    public void StoryGoesOnAtEachPressAndSwitchesPicturesAtMarkers()
    {
        Scene scene = Start(2);
        Game game = scene.game;
        Assert.False(game.textPanel.activeSelf);

        // Item 6 costs 1 and replays the story: the score of 2 drops to 1 here, and to 0 at the
        // later replay.
        scene.Press(Scene.Nth(game.itemListContent, 6));
        Assert.Equal("", game.nameText.text);
        Assert.Equal(Scene.pink, game.stageText.color);

        // 開いている間の絵のクリックはスコアを変えず、次の行へ進むだけ
        scene.Press(game.scoreUpdateButton);
        Assert.Equal("1", game.scoreText.text);
        Assert.Equal("prologue", game.imageComponent.sprite.name);
        Assert.Equal("主人公", game.nameText.text);
        Assert.Equal(new Color(0.75f, 0.75f, 0.75f, 1f), game.nameText.color);

        // 押したあとの 0.1 秒は次の押下を受けない
        Engine.Frame(Scene.frameTime, true);
        scene.Press(null);
        Assert.Equal("click1", game.imageComponent.sprite.name);
        Assert.Equal("店長", game.nameText.text);
        Assert.Equal(Color.white, game.stageText.color);
        Assert.Equal("いらっしゃい！" + System.Environment.NewLine + "たくさんクリックしていってね。", game.stageText.text);

        scene.Press(null);
        Assert.False(game.textPanel.activeSelf);
        Assert.Equal("stage1", game.imageComponent.sprite.name);

        // 何度でも読める
        scene.Press(Scene.Nth(game.itemListContent, 6));
        Assert.Equal("0", game.scoreText.text);
        Assert.Equal("", game.nameText.text);
    }

    [Fact]
    public void ClickAddsScoreAndShowsPictureOnomatopoeiaAndBubble()
    {
        Scene scene = Start();
        Game game = scene.game;
        ReadStory(scene);
        RectTransform area = game.noBubbleArea[0].transform;
        // The same rectangle as RectTransform.rect, moved to the area's position: x from -125 to
        // 125, y from 25 to 275.
        Rect forbidden = new Rect(area.anchoredPosition - area.sizeDelta / 2f, area.sizeDelta);
        bool bubbleShown = false;

        for (int i = 1; i <= 19; i++)
        {
            scene.Press(game.scoreUpdateButton);
            Assert.Equal(i.ToString(), game.scoreText.text);
            Assert.Equal("click1", game.imageComponent.sprite.name);
            Assert.True(game.onomatopoeiaImageComponent.gameObject.activeSelf);
            Assert.Equal("onomatopoeia1", game.onomatopoeiaImageComponent.sprite.name);
            Assert.False(forbidden.Contains(game.onomatopoeiaImageComponent.gameObject.transform.anchoredPosition));
            // The bubble need not appear on every click, but it must appear at least once in the
            // 19.
            if (game.speechBubbleImageComponent.gameObject.activeSelf)
            {
                bubbleShown = true;
                Assert.StartsWith("bubble1", game.speechBubbleImageComponent.sprite.name);
            }
        }
        Assert.True(bubbleShown);

        // Counting each Press's own 0.2 s wait, the click picture is still up 1.4 s after the last
        // click and gone by 1.6 s.
        scene.Wait(1.2f);
        Assert.Equal("click1", game.imageComponent.sprite.name);
        scene.Wait(0.2f);
        Assert.Equal("stage1", game.imageComponent.sprite.name);
    }

    [Fact]
    public void ShopSellsOnlyWhatCanBeBoughtAndTheScoreCovers()
    {
        Scene scene = Start();
        Game game = scene.game;
        ReadStory(scene);
        // With a score of 0, the 5-point item is refused, so the score and label stay the same.
        scene.Press(Scene.Nth(game.itemListContent, 1));
        Assert.Equal("0", game.scoreText.text);
        Assert.EndsWith("レベル1：5スコア", Texts(game.itemListContent)[0]);

        scene = Start(300);
        game = scene.game;
        // 300 - 5 = 295, written to the save at once; the next level costs 40, and a click now
        // adds 2.
        scene.Press(Scene.Nth(game.itemListContent, 1));
        Assert.Equal("295", game.scoreText.text);
        Assert.EndsWith("レベル2：40スコア", Texts(game.itemListContent)[0]);
        Assert.Contains("\"score\": 295", File.ReadAllText(SavePath));
        scene.Press(game.scoreUpdateButton);
        Assert.Equal("297", game.scoreText.text);

        // Item 2 costs 100 (297 to 197); the second press changes nothing once it is bought.
        scene.Press(Scene.Nth(game.itemListContent, 2));
        scene.Press(Scene.Nth(game.itemListContent, 2));
        Assert.Equal("197", game.scoreText.text);
        Assert.EndsWith("：購入済み", Texts(game.itemListContent)[1]);
        // Three more levels of item 4 cost 180 together (197 to 17) and leave it at level 4 and
        // bought.
        for (int i = 0; i < 3; i++)
        {
            scene.Press(Scene.Nth(game.itemListContent, 4));
        }
        Assert.Equal("17", game.scoreText.text);
        Assert.EndsWith("レベル4：購入済み", Texts(game.itemListContent)[3]);
    }

    [Fact]
    public void AutoClickAddsItsScoreEveryInterval()
    {
        Scene scene = Start(100);
        Game game = scene.game;
        // Buying item 2 for 100 leaves 0. After the press's 0.2 s plus 4.7 s, no auto click has
        // landed, and by 5.1 s one has.
        scene.Press(Scene.Nth(game.itemListContent, 2));
        scene.Wait(4.7f);
        Assert.Equal("0", game.scoreText.text);
        scene.Wait(0.2f);
        Assert.Equal("1", game.scoreText.text);
        Assert.Equal("click1", game.imageComponent.sprite.name);
    }

    [Fact]
    public void StageItemUnlocksAndSelectsTheNextStage()
    {
        Scene scene = Start(20);
        Game game = scene.game;
        // Item 5 costs all 20 points, unlocks stage 2, selects it and opens its story on a black
        // picture.
        scene.Press(Scene.Nth(game.itemListContent, 5));

        Assert.Equal(new[] { "ステージ1", "ステージ2" }, Texts(game.stageListContent));
        Assert.Equal(Color.white, ColorOf(game.stageListContent, 1));
        Assert.Equal(Scene.pink, ColorOf(game.stageListContent, 2));
        Assert.Equal("black", game.imageComponent.sprite.name);
        Assert.Equal("bgm2", game.audioSourceBGM.clip.name);
        Assert.True(game.textPanel.activeSelf);
        Assert.Equal("新しいステージが開いた。", game.stageText.text);
        ReadStory(scene);
        Assert.Equal("stage2", game.imageComponent.sprite.name);
    }

    [Fact]
    public void StageButtonSwitchesBackToTheFirstStage()
    {
        Scene scene = Start(20);
        Game game = scene.game;
        scene.Press(Scene.Nth(game.itemListContent, 5));
        // Pressed while the stage 2 story is open, the stage button leaves the black picture in
        // place.
        scene.Press(Scene.Nth(game.stageListContent, 1));
        Assert.Equal("black", game.imageComponent.sprite.name);
        ReadStory(scene);

        scene.Press(Scene.Nth(game.stageListContent, 1));
        Assert.Equal("stage1", game.imageComponent.sprite.name);
        Assert.Equal("bgm1", game.audioSourceBGM.clip.name);
        // Switching stages also sets the click sound to the stage 1 clip.
        Assert.Equal("se1", game.buttonClickSound.name);
        Assert.Equal(Scene.pink, ColorOf(game.stageListContent, 1));
        Assert.Equal(Color.white, ColorOf(game.stageListContent, 2));
        scene.Press(game.scoreUpdateButton);
        Assert.Equal("click1", game.imageComponent.sprite.name);
    }

    [Fact]
    public void ConfigWindowBlocksClicksSetsVolumeAndSavesOnClose()
    {
        Scene scene = Start();
        Game game = scene.game;
        // The config button does nothing while the opening story is open.
        scene.Press(scene.configButton);
        Assert.False(game.configPanel.activeSelf);
        ReadStory(scene);

        scene.Press(scene.configButton);
        Assert.True(game.configPanel.activeSelf);
        scene.Press(game.scoreUpdateButton);
        Assert.Equal("0", game.scoreText.text);
        scene.Act(() => game.volumeSliderSE.value = 0.5f);
        Assert.Equal(0.5f, game.audioSourceSE.volume);
        scene.Press(scene.closeButton);
        Assert.False(game.configPanel.activeSelf);
        // Closing writes the volume; the save is indented JSON, hence the space after the colon.
        Assert.Contains("\"SEVolume\": 0.5", File.ReadAllText(SavePath));
        scene.Press(game.scoreUpdateButton);
        Assert.Equal("1", game.scoreText.text);
    }

    [Fact]
    public void SaveIsRestoredAtTheNextStart()
    {
        Scene scene = Start(200);
        Game game = scene.game;
        // 200 - 5 - 20 = 175; the next Start passes no score, so the file left by this run is the
        // one loaded.
        scene.Press(Scene.Nth(game.itemListContent, 1));
        scene.Press(Scene.Nth(game.itemListContent, 5));
        ReadStory(scene);
        scene.Act(() => game.volumeSliderBGM.value = 0.5f);
        string[] items = Texts(game.itemListContent);
        Application.Quit();

        scene = Start();
        game = scene.game;
        Assert.False(game.textPanel.activeSelf);
        Assert.Equal("175", game.scoreText.text);
        Assert.Equal(items, Texts(game.itemListContent));
        Assert.Equal(Scene.pink, ColorOf(game.stageListContent, 2));
        Assert.Equal("stage2", game.imageComponent.sprite.name);
        Assert.Equal(0.5f, game.volumeSliderBGM.value);
        Assert.Equal(0.5f, game.audioSourceBGM.volume);
        scene.Press(game.scoreUpdateButton);
        // The level-2 item 1 still adds 2 per click: 175 to 177.
        Assert.Equal("177", game.scoreText.text);

        File.WriteAllText(SavePath, "not json");
        // An unreadable save gives a new game with the opening story.
        Assert.True(Start().game.textPanel.activeSelf);

        scene = Start(9999998);
        scene.Press(scene.game.scoreUpdateButton);
        scene.Press(scene.game.scoreUpdateButton);
        // 9999998 plus two clicks of 1 stops at 9999999, so the score is capped there.
        Assert.Equal("9999999", scene.game.scoreText.text);
    }
}
