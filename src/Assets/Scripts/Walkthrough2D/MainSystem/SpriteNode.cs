using System;
using UnityEngine;

/// <summary>
/// DataNode holding a Sprite (a downloaded photo; the sprite itself is not serialised).
/// </summary>
[Serializable]
public class SpriteNode : DataNode
{
    [NonSerialized] public Sprite sprite;

    public static SpriteNode CreateSpriteNode(string key, Sprite sprite)
    {
        return new SpriteNode() { key = key, sprite = sprite };
    }
}
