/*
 * Field-only record of the saved game: score, two stage indexes, SE and BGM volumes, and each
 * item's purchased flag and level.
 */
using System.Collections.Generic;

// セーブデータ (GameData に保存する内容)
[System.Serializable]
public class SaveData
{
    public int score;
    public int currentStageIndex;
    public int maxStageIndex;
    public float SEVolume;
    public float BGMVolume;
    public List<ItemData> items;

    // アイテムごとの購入状態
    [System.Serializable]
    public class ItemData
    {
        public bool purchased;
        public int level;
    }
}
