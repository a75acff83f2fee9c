using System;
using System.Collections.Generic;

/// <summary>
/// Folder tree of the object catalogue, made from the urls of the downloaded catalogue (ObjectIdMap):
/// a url "Living Room/sofa" is the object "sofa" in the folder "Living Room". The root has no name.
/// </summary>
public class ObjectBrowserNode
{
    public string name;
    public List<ObjectBrowserNode> children;

    private static ObjectBrowserNode root;
    private static int rootEntryCount = -1;

    private ObjectBrowserNode(string name, bool isFolder)
    {
        this.name = name;
        children = isFolder ? new List<ObjectBrowserNode>() : null;
    }

    public bool IsFolder()
    {
        return children != null;
    }

    /// <summary>
    /// The node at a path of folder names separated by '/' ("" or null: the root); null if there is none
    /// </summary>
    public static ObjectBrowserNode FindPath(string path)
    {
        ObjectBrowserNode node = GetRoot();
        if (string.IsNullOrEmpty(path))
        {
            return node;
        }
        foreach (string part in path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
        {
            node = node.FindChild(part);
            if (node == null)
            {
                return null;
            }
        }
        return node;
    }

    private ObjectBrowserNode FindChild(string childName)
    {
        if (children == null)
        {
            return null;
        }
        foreach (ObjectBrowserNode child in children)
        {
            if (Utils.StrSame(child.name, childName))
            {
                return child;
            }
        }
        return null;
    }

    // The tree is made again whenever the catalogue has changed
    private static ObjectBrowserNode GetRoot()
    {
        if (root == null || rootEntryCount != ObjectIdMap.objectIDMap.Count)
        {
            root = new ObjectBrowserNode(string.Empty, true);
            rootEntryCount = ObjectIdMap.objectIDMap.Count;
            foreach (SharedObjectInfo info in ObjectIdMap.objectIDMap.Values)
            {
                if (!string.IsNullOrEmpty(info.url))
                {
                    root.Add(info.url);
                }
            }
        }
        return root;
    }

    private void Add(string url)
    {
        string[] parts = url.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        ObjectBrowserNode node = this;
        for (int i = 0; i < parts.Length; i++)
        {
            bool isFolder = i < parts.Length - 1;
            ObjectBrowserNode child = node.children.Find(c => c.IsFolder() == isFolder && Utils.StrSame(c.name, parts[i]));
            if (child == null)
            {
                child = new ObjectBrowserNode(parts[i], isFolder);
                node.children.Add(child);
            }
            node = child;
        }
    }
}
