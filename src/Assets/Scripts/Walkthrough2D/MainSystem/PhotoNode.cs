using System;
using UnityEngine;

/// <summary>
/// DataNode describing a room photo of the scene metadata: its kind and texture size and format.
/// Its image, once downloaded, is a SpriteNode child "sprite".
/// </summary>
[Serializable]
public class PhotoNode : DataNode
{
    public enum TYPE { JPG, JPG_360 }

    public TYPE PhotoType;
    public int width;
    public int height;
    public TextureFormat format;

    public static PhotoNode CreatePhotoNode(string key, TYPE type, int width, int height, TextureFormat format)
    {
        return new PhotoNode() { key = key, PhotoType = type, width = width, height = height, format = format };
    }
}
