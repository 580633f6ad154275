/*
 * Serializable holder for one stage's list of speech bubble sprites.
 */
using UnityEngine;
using System.Collections.Generic;

// ステージごとのふきだし画像
[System.Serializable]
public class StageSpeechBubbles
{
    public List<Sprite> speechBubbleImages;
}
