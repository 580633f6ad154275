/*
 * Runs a clicker game from one Unity component: each click or auto tick adds score, briefly swaps
 * the character sprite, plays a sound, shows a sound-effect image and sometimes a speech bubble.
 * Score buys upgrades from a generated item list, and ApplyUpgrade turns each purchase into a
 * higher click or auto value, a new stage, or a replay of the stage's dialogue. Stages index
 * parallel arrays of sprites, sounds, bubble sets and no-bubble areas, and conversation plays
 * comma-separated dialogue lines grouped under Stage headers from a text asset. Start must create
 * items before LoadGame, which restores saved score, stages and item levels through QuickSave, and
 * must load the text before the first-play dialogue runs. The flags isStageUpdating and
 * isConfigOpen gate scoring, purchases and stage switches while dialogue or the config panel is
 * shown.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using CI.QuickSave;

// アイテムクラス
public class Item
{
    public int itemNumber;
    public string itemName;
    public int baseCost;
    public bool purchased;
    /// <summary>
    /// Starts at 1 and rises by one per purchase for level-up items, so a level of maxLevel+1 means
    /// every level has been bought.
    /// </summary>
    public int level; // アイテムのレベルを追加
    public int maxLevel; // アイテムのレベルを追加
    /// <summary>
    /// For level-up items, cost grows with level and purchased is only set once level passes
    /// maxLevel.
    /// </summary>
    public bool isLevelUpItem; // レベルアップ対象のアイテムかどうか
    /// <summary>
    /// When true on a non-level-up item, buying never sets purchased, so the item stays buyable
    /// forever at its base cost.
    /// </summary>
    public bool permanentPurcase; // 永続的に購入するアイテム

    public Item(int number, string name, int cost, bool isLevelUpItem = false, int maxLevel =1 , bool permanentPurcase = false)
    {
        this.itemNumber = number;
        this.itemName = name;
        this.baseCost = cost;
        this.purchased = false;
        this.level = 1; // デフォルトレベルを1に設定
        this.maxLevel = maxLevel;
        this.isLevelUpItem = isLevelUpItem;
        this.permanentPurcase = permanentPurcase;
    }

    // アイテムの現在コストを計算（レベルに応じてコストを増加させる）
    public int GetCost()
    {
        // Cost is cubic in level: base 5 costs 5, 40 and 135 at levels 1 to 3, and base 20 costs
        // 20 then 160.
        return isLevelUpItem ? baseCost * level*level*level : baseCost; // レベルに比例してコストを増やす
    }

    public string GetItemName() //表示名を取得
    {
        return isLevelUpItem ? itemName + " レベル" + level : itemName;
    }

    public bool CanPurchase()
    {
        // Level-up items stay buyable while level <= maxLevel; with maxLevel 3 that allows three
        // purchases, after which level is 4.
        return isLevelUpItem ? level <= maxLevel : !purchased;
    }
}

/// <summary>
/// Holds one unlocked stage's index with its main and click sprites; Game keeps these in stages to
/// build the stage list buttons.
/// </summary>
public class Stage
{
    public int index;
    public Sprite stageSprite;
    public Sprite clickSprite;

    public Stage(int index, Sprite stageSprite, Sprite clickSprite)
    {
        this.index = index;
        this.stageSprite = stageSprite;
        this.clickSprite = clickSprite;
    }
}

// ゲーム全体のメインクラス
public class Game : MonoBehaviour
{
    public TextMeshProUGUI scoreText;
    public Image imageComponent;
    public Sprite changedImage;
    public Sprite prologueImage1;
    public Sprite[] stageSprites;
    public Sprite[] clickSprites;
    public Sprite[] clickOnomatopoeiaSprites;
    public AudioClip[] audioClipSEArray;
    public AudioClip[] audioClipBGMArray;
    public Sprite blackImage;
    /// <summary>
    /// One entry per stage, indexed by currentStageIndex, each supplying the speechBubbleImages to
    /// pick from.
    /// </summary>
    public List<StageSpeechBubbles> stageSpeechBubblesList;
    public Image speechBubbleImageComponent;
    public Image onomatopoeiaImageComponent;
    public Button scoreUpdateButton;
    /// <summary>
    /// One object per stage; its rectangle marks where bubbles and onomatopoeia may not be placed.
    /// </summary>
    public GameObject[] noBubbleArea;
    public Transform itemListContent;
    public GameObject itemButtonPrefab;
    public GameObject textPanel;
    public TextMeshProUGUI stageText;
    public TextMeshProUGUI nameText;
    public string[][] stageMessages;
    public TextAsset TextFile;
    public GameObject stageListPanel;
    public Transform stageListContent;
    public GameObject stageButtonPrefab;
    public AudioSource audioSourceSE;
    public AudioSource audioSourceBGM;
    public AudioClip buttonClickSound;
    public GameObject configPanel;
    
    /// <summary>
    /// Built in Start; SaveGame and LoadGame match saved entries to these by list position, so
    /// reordering the list shifts saved levels onto other items.
    /// </summary>
    private List<Item> items;
    /// <summary>
    /// The current stage's resting sprite, restored after a click image or a ====== dialogue
    /// marker.
    /// </summary>
    private Sprite originalImage;
    private Coroutine changeCoroutine;
    private Coroutine bubbleCoroutine;
    private Coroutine OnomatopoeiaCoroutine;
    /// <summary>
    /// Chance that a scored click shows a speech bubble; it grows after each miss and returns to
    /// initialProbability after a hit.
    /// </summary>
    private float bubbleProbability = 0.1f;
    private const float initialProbability = 0.1f;
    private const float increaseProbability = 0.05f;
    private const float maxProbability = 1f;
    /// <summary>
    /// Kept at most 9999999 by AddScore and only reduced through SubScore after a cost check.
    /// </summary>
    private int score;
    private int clickScore = 1;
    private int autoScore=1;
    /// <summary>
    /// Seconds between auto ticks; each item 4 purchase subtracts 0.45.
    /// </summary>
    private float autoScoreTime = 5.0f;
    /// <summary>
    /// currentStageIndex picks the entry in every per-stage array; maxStageIndex is the highest
    /// unlocked one.
    /// </summary>
    private int currentStageIndex;
    private int maxStageIndex;
    private List<Stage> stages = new List<Stage>();
    private Dictionary<string, List<string>> eventLines = new Dictionary<string, List<string>>();
    /// <summary>
    /// True while dialogue plays; blocks scoring, purchases, stage switching and the config panel.
    /// </summary>
    private bool isStageUpdating = false;
    private bool isConfigOpen = false;
    private int currentMessageIndex;
    private bool isAutoScoreActive = false;
    private List<string> currentEventLines; // 現在のイベントの行リスト
    public Slider volumeSliderSE;
    public Slider volumeSliderBGM;
    /// <summary>
    /// Text color used in conversation for speakers other than 主人公.
    /// </summary>
    Color originalColor = new Color(1, 1, 1, 1);
    /// <summary>
    /// Set by SetDefaultValues when no save is found and cleared by a successful load; Start uses
    /// it to play the opening dialogue.
    /// </summary>
    bool firstFlag = false;    // 初回フラグ
    /// <summary>
    /// The stage button currently tinted pink, kept so the next selection can reset it.
    /// </summary>
    private Button selectedButton;

    private void Start()
    {
        // Clears all PlayerPrefs on every start; game progress is kept in the QuickSave data
        // instead.
        PlayerPrefs.DeleteAll(); // すべてのデータを削除
        Screen.SetResolution(900, 900, false);

        // ボタンのクリックイベントにOnScoreUpdateButtonClickedをアサイン
        scoreUpdateButton.onClick.AddListener(OnScoreUpdateButtonClicked);
        speechBubbleImageComponent.gameObject.SetActive(false); // 開始時に非表示にする
        onomatopoeiaImageComponent.gameObject.SetActive(false); // 開始時に非表示にする

        configPanel.SetActive(false); // 開始時に非表示にする
        textPanel.SetActive(false); // 開始時に非表示にする

        // Item numbers are what ApplyUpgrade and LoadGame branch on, and the list order is what
        // the save file relies on.
        items = new List<Item>
        {
            new Item(1, "クリックのスコアを1増加\r\n", 5, true, 3),
            new Item(2, "自動クリック機能を開放\r\n", 100),
            new Item(3, "自動クリックのスコアを1増加\r\n", 5, true, 3),
            new Item(4, "自動クリックの間隔を短縮\r\n", 5, true, 3),
            new Item(5, "次のステージを解放\r\n", 20, true, 2),
            new Item(6, "ステージテキストを読む\r\n", 1,false,1,true)
        };

        // Falls back to an Image on this same GameObject when none is assigned.
        if (imageComponent == null)
        {
            imageComponent = GetComponent<Image>();
        }

        // ロード処理をUI生成の前に移動
        LoadGame();

        // 初期化後に音量スライダーのイベントを登録
        if (volumeSliderSE != null && audioSourceSE != null)
        {
            // Slider values are set before the listeners are attached, so filling in the loaded
            // volume does not call SetSEVolume or SetBGMVolume back.
            volumeSliderSE.value = audioSourceSE.volume;
            volumeSliderSE.onValueChanged.AddListener(SetSEVolume);
        }
        if (volumeSliderBGM != null && audioSourceBGM != null)
        {
            volumeSliderBGM.value = audioSourceBGM.volume;
            volumeSliderBGM.onValueChanged.AddListener(SetBGMVolume);
        }

        // Must run before any conversation, which looks up eventLines by stage key.
        LoadTextFile(TextFile);

        //初回の説明文表示
        if (firstFlag == true) StartCoroutine(conversation());
    }

    void OnApplicationQuit()
    {
        // Progress is also saved on every purchase and whenever the config panel closes.
        SaveGame();
    }

    /// <summary>
    /// Called by clicks and by AutoScoreCoroutine; while dialogue or the config panel is open the
    /// whole effect, including sound and images, is skipped and the points are lost.
    /// </summary>
    void AddScore(int addScore)
    {
        // ステージ更新中や設定ウィンドウが開いている場合はスコアを増加させない
        if (!isStageUpdating && !isConfigOpen)
        {
            // 画像切り替えコルーチンを再起動
            if (changeCoroutine != null)
            {
                StopCoroutine(changeCoroutine);
            }
            // Restarting means rapid clicks keep the click sprite shown until 1.5 seconds after
            // the last one.
            changeCoroutine = StartCoroutine(ChangeImageTemporarily());

            // オノマトぺを表示
            ShowOnomatopoeia();

            // ボタンクリック音を再生
            PlayButtonClickSound();

            // ふきだし画像を表示
            if (Random.value < bubbleProbability)
            {
                ShowSpeechBubble();
                bubbleProbability = initialProbability; // リセット
            }
            else
            {
                // Example: 0.1 rises by 0.05 per miss and reaches the 1.0 cap after 18 misses in a
                // row, so a bubble then shows on the next click.
                bubbleProbability = Mathf.Min(bubbleProbability + increaseProbability, maxProbability); // 徐々に増加
            }

            // スコアを増やす
            score += addScore;
            if (score >= 9999999)
            {
                score = 9999999;
            }
            UpdateScoreText();
        }
    }

    void SubScore(int subNum)
    {
        // No lower bound here; the only caller checks score >= cost first.
        score -= subNum;
        UpdateScoreText();
    }

    void UpdateScoreText()
    {
        scoreText.text = score.ToString();
    }

    public void OnScoreUpdateButtonClicked()
    {
        AddScore(clickScore);
    }

    // アイテムリストの表示
    void PopulateItemList()
    {
        // アイテムリストを一度クリア
        foreach (Transform child in itemListContent)
        {
            // Destroy takes effect at the end of the frame, so old buttons are briefly still
            // children while the new ones are added.
            GameObject.Destroy(child.gameObject);
        }

        // アイテムリストのボタンを動的に作成
        foreach (Item item in items)
        {
            GameObject button = Instantiate(itemButtonPrefab, itemListContent);
            TMP_Text buttonText = button.GetComponentInChildren<TMP_Text>();
            if (buttonText != null)
            {
                // Shows 購入済み once purchased is set, otherwise the current name and cost, e.g.
                // level 2 of item 1 shows its level and 40.
                buttonText.text = item.purchased ? $"{item.GetItemName()}：購入済み" : $"{item.GetItemName()}：{item.GetCost()}スコア";
            }

            // ボタンをクリックした時の処理を設定
            button.GetComponent<Button>().onClick.AddListener(() => OnItemButtonClicked(item, button));
        }
    }

    /// <summary>
    /// Runs one purchase: check, pay, advance the level or mark bought, refresh the button label,
    /// apply the effect, then save.
    /// </summary>
    void OnItemButtonClicked(Item item, GameObject button)
    {
        // ステージ更新中や設定ウィンドウが開いている場合はスコアを増加させない
        if (!isStageUpdating && !isConfigOpen)
        {
            // Cost is read before the level changes, so the price paid is the one shown on the
            // button.
            if (item.CanPurchase() && score >= item.GetCost())
            {
                SubScore(item.GetCost());
                
                if (item.isLevelUpItem)
                {
                    // Example: item 5 (maxLevel 2) bought at level 1 becomes level 2; bought again
                    // for 160 it becomes 3 and is marked purchased.
                    item.level++;

                    // マックスレベルを超えたら「購入済み」として扱う
                    if (item.level > item.maxLevel)
                    {
                        item.purchased = true;
                    }
                }
                else
                {
                    // 購入済みフラグを立てる
                    // 永続的に購入できるものは購入済みフラグを立てない
                    if (item.permanentPurcase == false)
                    {
                        item.purchased = true;
                    }
                }

                // ボタンのテキストを更新
                TMP_Text buttonText = button.GetComponentInChildren<TMP_Text>();
                if (buttonText != null)
                {
                    // The label uses the new level, so it shows the next price, or 購入済み after the
                    // last level.
                    buttonText.text = item.purchased ? $"{item.GetItemName()}：購入済み" : $"{item.GetItemName()}：{item.GetCost()}スコア";
                }

                UpdateScoreText();
                // Effects are applied before saving, so the save also holds stage changes made by
                // UpdateStage.
                ApplyUpgrade(item); // アップグレードの効果を反映
                SaveGame();
            }
        }
    }

    // アップグレードを反映させる処理
    void ApplyUpgrade(Item item)
    {
        // Each purchase applies one step of its effect; LoadGame rebuilds the same totals from
        // item levels instead of replaying these steps.
        if (item.itemNumber == 1)
        {
            clickScore++; // クリックごとのスコア増加
        }
        else if (item.itemNumber == 2 && !isAutoScoreActive)
        {
            // The flag keeps a later purchase or a load from starting a second auto-score loop.
            isAutoScoreActive = true;
            StartCoroutine(AutoScoreCoroutine());
        }
        else if (item.itemNumber == 3)
        {
            autoScore++; // 自動スコア増加
        }
        else if (item.itemNumber == 4)
        {
            // Three purchases give 5 → 4.55 → 4.1 → 3.65 seconds.
            autoScoreTime-=0.45f; // 自動クリック間隔短縮
        }
        else if (item.itemNumber == 5)
        {
            // Unlocks the next stage and plays its dialogue.
            UpdateStage(); // ステージを更新
        }
        else if (item.itemNumber == 6)
        {
            // プロローグ表示
            StartCoroutine(conversation());
        }
    }

    /// <summary>
    /// The interval is read anew before each wait, so item 4 takes effect from the next tick;
    /// AddScore drops ticks that land during dialogue or config.
    /// </summary>
    IEnumerator AutoScoreCoroutine()
    {
        while (isAutoScoreActive)
        {
            yield return new WaitForSeconds(autoScoreTime); // 自動スコアの間隔だけ待つ
            AddScore(autoScore); // 自動でスコアを加算
        }
    }

    void UpdateStage()
    {
        // The new stage's index is the old maximum plus one and becomes the current stage.
        maxStageIndex++;
        if (maxStageIndex >= stageSprites.Length)
        {
            maxStageIndex = stageSprites.Length;
        }

        // 新しいステージを右側に追加し、選択状態にする
        currentStageIndex = maxStageIndex;
        // Needs stageSprites and clickSprites to have an entry at this index.
        Stage newStage = new Stage(currentStageIndex, stageSprites[currentStageIndex], clickSprites[currentStageIndex]);
        // The new stage is appended, then setSprites(true) starts it on blackImage until its
        // dialogue switches sprites.
        stages.Add(newStage);

        // ステージのスプライトと音声クリップを設定
        setSprites(true);

        // ステージリストのUIを更新
        PopulateStageList();

        // プロローグ表示
        StartCoroutine(conversation());
    }

    /// <summary>
    /// Shows the current stage's dialogue one line per left click, holding isStageUpdating true
    /// throughout so scoring, buying, stage switching and the config panel wait until it ends.
    /// </summary>
    private IEnumerator conversation()
    {
        // ステージテキストをまとめて取得
        isStageUpdating = true;
        textPanel.SetActive(true);
        currentMessageIndex = 0;
        // Stage index 0 reads key "Stage1"; the text file needs a header line matching each stage
        // that can reach this point.
        currentEventLines = eventLines[$"Stage{currentStageIndex + 1}"]; // 現在のイベントの行リスト

        // 文字色を戻す
        originalColor = new Color(1, 1, 1, 1);

        // 帽子を脱いだ画像になってしまうのを阻止
        if (changeCoroutine != null)
        {
            // Otherwise the pending switch back to originalImage would overwrite sprites set by
            // dialogue markers.
            StopCoroutine(changeCoroutine);
        }

        // プロローグ表示
        while (currentMessageIndex < currentEventLines.Count)
        {
            // テキストをCSVで条件分岐
            string[] nameAndText = currentEventLines[currentMessageIndex].Split(',');

            // Lines with fewer than two comma-separated fields are skipped, and fields past the
            // second are ignored, so a message cannot contain a comma.
            if (nameAndText.Length >= 2)
            {
                // The four marker names only swap the main sprite and move on without waiting for
                // a click.
                if (nameAndText[0] == "======")
                {
                    imageComponent.sprite = originalImage;
                }
                else if (nameAndText[0] == "+++++")
                {
                    imageComponent.sprite = changedImage;
                }
                else if (nameAndText[0] == "*****")
                {
                    imageComponent.sprite = prologueImage1;
                }
                else if (nameAndText[0] == "|||||")
                {
                    imageComponent.sprite = blackImage;
                }
                else
                {
                    // プロローグ（名前ひかえめに）
                    if (nameAndText[0] == "-----")
                    {
                        // "-----" lines are narration: no name shown, pink text.
                        nameText.text = "";
                        stageText.color = new Color(1.0f, 0.4f, 0.7f, 1.0f);
                    }
                    else
                    {
                        if (nameAndText[0] == "主人公")
                        {
                            nameText.color = new Color(0.75f, 0.75f, 0.75f, 1f);
                            stageText.color = new Color(0.75f, 0.75f, 0.75f, 1f);
                        }
                        else 
                        {
                            nameText.color = originalColor;
                            stageText.color = originalColor;
                        }

                        nameText.text = nameAndText[0];
                    }

                    // Converts the literal two characters backslash and n in the file into real
                    // line breaks.
                    stageText.text = nameAndText[1].Replace(@"\n", System.Environment.NewLine);
                    // Waits for a left mouse press anywhere on screen, not on a specific button.
                    yield return new WaitUntil(() => Input.GetMouseButtonDown(0));
                    // After the click there is a short pause of 0.1 seconds before the next line
                    // is shown.
                    yield return new WaitForSeconds(0.1f);
                }
            }

            // 次のメッセージへ
            currentMessageIndex++;
        }

        // Only after the last line does the panel close and input unlock.
        textPanel.SetActive(false);
        isStageUpdating = false;
    }

    void ShowSpeechBubble()
    {
        // Picks a sprite from this stage's bubble set; on a bad index the previous sprite stays.
        SetRandomSpeechBubble(currentStageIndex, speechBubbleImageComponent);

        RectTransform imageRectTransform = imageComponent.GetComponent<RectTransform>();
        RectTransform speechBubbleRectTransform = speechBubbleImageComponent.GetComponent<RectTransform>();
        // Example: an image 600 wide at x 0 gives bubble x positions from -200 to 200.
        float centerLeft = imageRectTransform.anchoredPosition.x - (imageRectTransform.rect.width / 3f);
        float centerRight = imageRectTransform.anchoredPosition.x + (imageRectTransform.rect.width / 3f);
        // ふきだしの下部に行ってしまうのを阻止
        float minY = imageRectTransform.anchoredPosition.y - 100;
        // Y runs from 100 below the image's anchored position up to its top edge at half its
        // height.
        float maxY = imageRectTransform.anchoredPosition.y + imageRectTransform.rect.height / 2f;

        // ふきだし表示位置
        Vector2 newPosition;
        // noBubbleArea needs an entry for the current stage index.
        Rect forbiddenArea = GetForbiddenAreaRect(noBubbleArea[currentStageIndex]);
        // Draws random points until one falls outside the forbidden rectangle; the rectangle must
        // not cover the whole sampling range or this never ends.
        do
        {
            float randomX = Random.Range(centerLeft, centerRight);
            float randomY = Random.Range(minY, maxY);
            newPosition = new Vector2(randomX, randomY);
        } while (forbiddenArea.Contains(newPosition)); // newPosition が forbiddenArea に含まれていないかチェック

        speechBubbleRectTransform.anchoredPosition = newPosition;
        speechBubbleImageComponent.gameObject.SetActive(true);

        if (bubbleCoroutine != null)
        {
            StopCoroutine(bubbleCoroutine);
        }

        // Stopping the previous animation first lets the new one start from the fresh position.
        bubbleCoroutine = StartCoroutine(BubbleAnimation());
    }

    /// <summary>
    /// Requires a CanvasGroup on the bubble; startPosition is read once, so the animation moves
    /// from where ShowSpeechBubble placed it.
    /// </summary>
    IEnumerator BubbleAnimation()
    {
        CanvasGroup canvasGroup = speechBubbleImageComponent.GetComponent<CanvasGroup>();
        RectTransform rectTransform = speechBubbleImageComponent.GetComponent<RectTransform>();

        Vector2 startPosition = rectTransform.anchoredPosition;
        Vector2 endPosition = startPosition + new Vector2(0, 100);

        float duration = 0f;
        float elapsed = 0f;

        // 5ステージ以上だったら
        if (currentStageIndex > 3)
        {
            // ふわっと消える
            duration = 1.8f;
            elapsed = 0f;

            // From stage index 4 (stage 5) on, the bubble rises 100 units and fades to transparent
            // over 1.8 seconds.
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / duration;

                // 上昇させる
                rectTransform.anchoredPosition = Vector2.Lerp(startPosition, endPosition, t);
                // Alpha値を減少させる
                canvasGroup.alpha = 1 - t;
                yield return null;
            }
        }
        else
        {
            // ゆれつつ消える
            duration = 0.7f;
            elapsed = 0f;

            // Earlier stages shake the bubble sideways by up to 10 units at 20 radians per second
            // for 0.7 seconds, leaving its alpha unchanged.
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / duration;

                // 左右にゆらゆら
                float amplitude = 10f; // 振幅
                float frequency = 20f; // 周波数
                float offsetX = Mathf.Sin(elapsed * frequency) * amplitude;
                rectTransform.anchoredPosition = startPosition + new Vector2(offsetX, 0);

                yield return null;
            }
        }

        // The bubble is hidden when the time is up, whichever branch ran.
        speechBubbleImageComponent.gameObject.SetActive(false);
    }

    // ふきだし画像の出し分け
    public void SetRandomSpeechBubble(int stageIndex, Image speechBubbleImageComponent)
    {
        // Guards both the stage index and an empty sprite list before picking.
        if (stageIndex < stageSpeechBubblesList.Count && stageSpeechBubblesList[stageIndex].speechBubbleImages.Count > 0)
        {
            // The int overload of Random.Range excludes the upper bound, so every index in the
            // list can be chosen.
            int randomIndex = Random.Range(0, stageSpeechBubblesList[stageIndex].speechBubbleImages.Count);
            speechBubbleImageComponent.sprite = stageSpeechBubblesList[stageIndex].speechBubbleImages[randomIndex];
        }
        else
        {
            Debug.LogWarning("Invalid stage index or empty speech bubble list");
        }
    }

    // オノマトぺ
    void ShowOnomatopoeia()
    {
        RectTransform imageRectTransform = imageComponent.GetComponent<RectTransform>();
        RectTransform onomatopoeiaRectTransform = onomatopoeiaImageComponent.GetComponent<RectTransform>();
        
        float centerLeft = imageRectTransform.anchoredPosition.x - (imageRectTransform.rect.width / 3f);
        float centerRight = imageRectTransform.anchoredPosition.x + (imageRectTransform.rect.width / 3f);

        // Example: an image 600 high at y 0 with a 100-high onomatopoeia gives y from -200 to 200,
        // keeping it one own-height inside the image's top and bottom edges.
        float minY = imageRectTransform.anchoredPosition.y - (imageRectTransform.rect.height / 2f) + onomatopoeiaRectTransform.rect.height;
        float maxY = imageRectTransform.anchoredPosition.y + (imageRectTransform.rect.height / 2f) - onomatopoeiaRectTransform.rect.height;

        Vector2 newPosition;
        // Same rejection loop as the speech bubble, against the same no-bubble area.
        Rect forbiddenArea = GetForbiddenAreaRect(noBubbleArea[currentStageIndex]);
        do
        {
            float randomX = Random.Range(centerLeft, centerRight);
            float randomY = Random.Range(minY, maxY);
            // オノマトぺ表示位置
            newPosition = new Vector2(randomX, randomY);
        } while (forbiddenArea.Contains(newPosition)); // newPosition が forbiddenArea に含まれていないかチェック

        onomatopoeiaRectTransform.anchoredPosition = newPosition;
        onomatopoeiaImageComponent.gameObject.SetActive(true);

        if (OnomatopoeiaCoroutine != null)
        {
            StopCoroutine(OnomatopoeiaCoroutine);
        }

        OnomatopoeiaCoroutine = StartCoroutine(OnomatopoeiaAnimation());
    }

    /// <summary>
    /// Alpha is set to 1 - t from the first frame on, so a restarted fade begins nearly opaque
    /// again; requires a CanvasGroup.
    /// </summary>
    private IEnumerator OnomatopoeiaAnimation()
    {
        CanvasGroup canvasGroup = onomatopoeiaImageComponent.GetComponent<CanvasGroup>();

        float duration = 1.8f;
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / duration;

            // Alpha値を減少させる
            canvasGroup.alpha = 1 - t;
            yield return null;
        }

        onomatopoeiaImageComponent.gameObject.SetActive(false);
    }

    private IEnumerator ChangeImageTemporarily()
    {
        // changedImage is the current stage's click sprite, set by setSprites.
        imageComponent.sprite = changedImage;
        yield return new WaitForSeconds(1.5f); // 1.5秒色を変える
        imageComponent.sprite = originalImage;
    }
    /// <summary>
    /// Plays the current stage's click sound, assigned by setSprites, only when both the source and
    /// the clip exist.
    /// </summary>
    private void PlayButtonClickSound()
    {
        if (audioSourceSE != null && buttonClickSound != null)
        {
            audioSourceSE.PlayOneShot(buttonClickSound);
        }
    }

    /// <summary>
    /// Builds a rectangle centered on the area's anchored position with its size, comparable to the
    /// anchored positions drawn above. Example: 200 by 100 at (50, 0) spans x -50 to 150 and y -50
    /// to 50.
    /// </summary>
    private Rect GetForbiddenAreaRect(GameObject areaObject)
    {
        if(areaObject.GetComponent<RectTransform>() != null)
        {
            // 左上を 0,0 とする
            RectTransform rectTransform = areaObject.GetComponent<RectTransform>();
            Rect rect = rectTransform.rect;
            Vector2 size = rect.size;
            return new Rect (rectTransform.anchoredPosition - size / 2f, size);
        }
        // A zero-size Rect contains no point, so without a RectTransform every position is
        // accepted.
        return new Rect();
    }

    #region ステージ実装

    // ステージリストの表示
    void PopulateStageList()
    {
        // ステージリストを一度クリア
        foreach (Transform child in stageListContent)
        {
            // Same end-of-frame destroy as in the item list.
            Destroy(child.gameObject);
        }

        // ステージリストのボタンを動的に作成
        foreach (Stage stage in stages)
        {
            GameObject button = Instantiate(stageButtonPrefab, stageListContent);
            TMP_Text buttonText = button.GetComponentInChildren<TMP_Text>();
            if (buttonText != null)
            {
                buttonText.text = $"ステージ{stage.index + 1}";
            }

            // ボタンをクリックした時の処理を設定
            Button btnComponent = button.GetComponent<Button>();
            // Each lambda keeps its own stage and button from this iteration.
            btnComponent.onClick.AddListener(() => OnStageButtonClicked(stage, btnComponent));

            // 現在選択中のステージならボタンの色を変更
            if (currentStageIndex == stage.index)
            {
                // Rebuilding the list makes the current stage's button the new selectedButton.
                selectedButton = btnComponent;
                SetButtonColor(btnComponent, new Color(1.0f, 0.4f, 0.7f, 1.0f)); // ピンク色に設定
            }
        }
    }

    void OnStageButtonClicked(Stage stage, Button clickedButton)
    {
        // ステージ更新中や設定ウィンドウが開いている場合はステージを切り替えない
        if (!isStageUpdating && !isConfigOpen)
        {
            // 以前選択されたボタンの色を元に戻す
            if (selectedButton != null)
            {
                // Clears the pink tint from the old selection before tinting the new one.
                ResetButtonColor(selectedButton);
            }

            // クリックされたボタンをピンク色に設定
            SetButtonColor(clickedButton, new Color(1.0f, 0.4f, 0.7f, 1.0f));
            selectedButton = clickedButton;

            currentStageIndex = stage.index;
            // Switches sprites, click sound and BGM to the chosen stage at once, without the black
            // start or dialogue.
            setSprites(false);
        }
    }

    /// <summary>
    /// Loads every per-stage asset for currentStageIndex, so all five arrays need an entry at that
    /// index; firstFlg true shows blackImage instead of the stage sprite.
    /// </summary>
    private void setSprites(bool firstFlg)
    {
        // ステージのスプライトと音声クリップを設定
        originalImage = stageSprites[currentStageIndex];

        // 初回は画像を真っ黒に
        if (firstFlg == true) imageComponent.sprite = blackImage;
        else imageComponent.sprite = originalImage;
        changedImage = clickSprites[currentStageIndex];
        onomatopoeiaImageComponent.sprite = clickOnomatopoeiaSprites[currentStageIndex];
        buttonClickSound = audioClipSEArray[currentStageIndex];
        audioSourceBGM.clip = audioClipBGMArray[currentStageIndex];
        // BGM restarts from the beginning even when the same stage is chosen again.
        audioSourceBGM.Play();
    }

    // ステージボタンの色を変更するメソッド
    private void SetButtonColor(Button button, Color color)
    {
        // ColorBlock is a struct, so it is copied, changed, then assigned back to take effect.
        ColorBlock colors = button.colors;
        colors.normalColor = color;
        colors.selectedColor = color;
        colors.pressedColor = color;
        colors.highlightedColor = color;
        button.colors = colors;
    }

    // ステージボタンの色を元に戻すメソッド
    private void ResetButtonColor(Button button)
    {
        // White serves as the unselected color.
        ColorBlock colors = button.colors;
        colors.normalColor = Color.white;
        colors.selectedColor = Color.white;
        colors.pressedColor = Color.white;
        colors.highlightedColor = Color.white;
        button.colors = colors;
    }

    #endregion


    #region 保存読込

    // ゲームの状態を保存
    void SaveGame()
    {
        // QuickSave writes its file under the application's data folder; LoadGame sets the same
        // location to read it back.
        QuickSaveGlobalSettings.StorageLocation = Application.dataPath;

        SaveData data = new SaveData();
        data.score = score;
        data.currentStageIndex = currentStageIndex;
        data.maxStageIndex = maxStageIndex;
        data.SEVolume = audioSourceSE.volume;
        data.BGMVolume = audioSourceBGM.volume;

        data.items = new List<SaveData.ItemData>();
        // Only purchased and level are stored per item, in list order.
        for (int i = 0; i < items.Count; i++)
        {
            SaveData.ItemData itemData = new SaveData.ItemData();
            itemData.purchased = items[i].purchased;
            itemData.level = items[i].level; // アイテムのレベルを保存
            data.items.Add(itemData);
        }

        QuickSaveWriter writer = QuickSaveWriter.Create("GameData");
        writer.Write("SaveData", data);
        // Nothing is written to storage until Commit.
        writer.Commit();
    }

    // ゲームの状態を読み込み
    void LoadGame()
    {
        QuickSaveGlobalSettings.StorageLocation = Application.dataPath;
        SaveData data = new SaveData();
        // Number of stages after the first to rebuild, taken from item 5's level.
        int addStageNum = 0;

        try
        {
            QuickSaveReader reader = QuickSaveReader.Create("GameData");
            // When the key is absent the defaults are used; a QuickSaveException is handled the
            // same way.
            if (reader.Exists("SaveData"))
            {
                reader.Read<SaveData>("SaveData", (loadedData) =>
                {
                    data = loadedData;
                });

                // 読み出したデータを適用
                score = data.score;
                currentStageIndex = data.currentStageIndex;
                maxStageIndex = data.maxStageIndex;
                audioSourceSE.volume = data.SEVolume;
                audioSourceBGM.volume = data.BGMVolume;
                // 初回プレイフラグを消す
                firstFlag = false;

                for (int i = 0; i < items.Count; i++)
                {
                    if (i < data.items.Count)
                    {
                        items[i].purchased = data.items[i].purchased;
                        items[i].level = data.items[i].level; // アイテムのレベルを読み込む

                        // アップグレードの影響も反映させてあげないといけない
                        if (items[i].itemNumber == 1)
                        {
                            // Level 1 means no purchases, so clickScore equals the level: two
                            // purchases give level 3 and clickScore 3, as ApplyUpgrade would.
                            clickScore = items[i].level;// クリックごとのスコア増加
                        }
                        else if (items[i].itemNumber == 2 && items[i].purchased == true)
                        {
                            isAutoScoreActive = true;
                            StartCoroutine(AutoScoreCoroutine());
                        }
                        else if (items[i].itemNumber == 3)
                        {
                            autoScore = items[i].level; // 自動スコア増加
                        }
                        else if (items[i].itemNumber == 4)
                        {
                            // Matches ApplyUpgrade's steps: level 4 gives 5 - 3 × 0.45 = 3.65
                            // seconds.
                            autoScoreTime = 5f - (items[i].level - 1) * 0.45f; // 自動クリック間隔短縮
                        }
                        else if (items[i].itemNumber == 5)
                        {
                            // Example: item 5 at level 2 means one unlock, so stages 0 and 1 are
                            // rebuilt below.
                            addStageNum = data.items[i].level - 1;
                        }
                    }
                }
            }
            else
            {
                // データが存在しない場合の初期設定
                SetDefaultValues();
            }
        }
        catch (QuickSaveException)
        {
            // エラーが発生した場合の初期設定
            SetDefaultValues();
        }

        // UIを更新
        UpdateScoreText();
        // Runs after the loaded levels are in place, so the buttons show the restored names and
        // prices.
        PopulateItemList();

        // Stages are rebuilt from 0 to addStageNum inclusive; with no save only stage 0 exists.
        for (int i = 0; i <= addStageNum; i++)
        {
            stages.Add(new Stage(i, stageSprites[i], clickSprites[i]));
        }

        // ステージのスプライトと音声クリップを設定
        setSprites(false);
        // Restores the stage shown at save time and highlights its button.
        PopulateStageList();
    }

    // デフォルト値を設定するメソッド
    void SetDefaultValues()
    {
        // autoScore and autoScoreTime are not reset here and keep their field values.
        score = 0;
        currentStageIndex = 0;
        maxStageIndex = 0;
        audioSourceSE.volume = 0.2f;
        audioSourceBGM.volume = 0.2f;
        // 初回プレイフラグを立てる
        firstFlag = true;

        for (int i = 0; i < items.Count; i++)
        {
            items[i].purchased = false;
            items[i].level = 1; // アイテムのレベルを初期化
            if (items[i].itemNumber == 1)
            {
                clickScore = items[i].level;// クリックごとのスコア増加
            }
            else if (items[i].itemNumber == 2)
            {
                // The auto-score loop stays off until item 2 is bought.
                isAutoScoreActive = false;
            }
        }
    }

    #endregion

    #region CSV読込

    // CSVを読み込む
    private void LoadTextFile(TextAsset textAsset)
    {
        if (textAsset != null)
        {
            // Splits on both CR and LF and drops empty entries, so blank lines and Windows line
            // endings leave no empty items.
            string[] lines = textAsset.text.Split(new char[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);

            string currentEvent = "";

            foreach (string line in lines)
            {
                // Any line starting with Stage opens a new group keyed by the whole line; a
                // repeated header replaces the earlier group.
                if (line.StartsWith("Stage"))
                {
                    currentEvent = line;
                    eventLines[currentEvent] = new List<string>();
                }
                else if (!string.IsNullOrEmpty(line))
                {
                    // The file must begin with a header line; a line before any header has no
                    // group to go into.
                    eventLines[currentEvent].Add(line);
                }
            }
        }
        else
        {
            Debug.LogError("TextAsset is not assigned.");
        }
    }
    #endregion

    #region コンフィグ実装
    /// <summary>
    /// Bound to a UI button; while isConfigOpen is set, scoring, buying and stage switching are
    /// ignored.
    /// </summary>
    public void OnclickedOpenConfigWindow()
    {
        // ステージ更新中はウィンドウを開けない
        if (!isStageUpdating)
        {
            isConfigOpen = true;
            configPanel.SetActive(true);
        }
    }

    /// <summary>
    /// Closing saves first, so volume changes made in the panel are kept.
    /// </summary>
    public void OnclickedClosedConfigWindow()
    {
        // ステージ更新中はウィンドウを閉じない
        if (!isStageUpdating)
        {
            SaveGame();
            configPanel.SetActive(false);
            isConfigOpen = false;
        }
    }

    /// <summary>
    /// Called by the SE slider; the value reaches the save file when the panel closes or the
    /// application quits.
    /// </summary>
    public void SetSEVolume(float volume)
    {
        if (audioSourceSE != null)
        {
            audioSourceSE.volume = volume;
        }
    }

    public void SetBGMVolume(float volume)
    {
        if (audioSourceBGM != null)
        {
            audioSourceBGM.volume = volume;
        }
    }
    #endregion
}
