/*
 * Renders a note as text over a background box in world space. Create instantiates the SceneNote
 * prefab, which is loaded once from Resources and cached, and fills it from a NoteInfo. Colours
 * are parsed from HTML colour strings, the text is set, and the background, collider and text rect
 * are sized to fit the text.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

public class Note2DView : MonoBehaviour {
    private static readonly float MAX_WORLD_HEIGHT = 4f;
    private static readonly Vector2 WORLD_BG_SIZE = new Vector2(4f, 2f);

    private static GameObject _prefab;
    private static GameObject prefab { get { var p = _prefab ?? Resources.Load<GameObject>("UI/SceneNote"); _prefab = p; return p; } }

    public static Note2DView Create(NoteInfo noteInfo) {
        Note2DView noteView = Instantiate(prefab).GetComponent<Note2DView>();
        noteView.noteInfo = noteInfo;
        noteView.UpdateFromNoteInfo();
        return noteView;
    }
    public Vector2 worldSize;
    [SerializeField]
    Transform bgContainer;    

    public BoxCollider boxCollider;
    public MeshRenderer bgRenderer;
    public TextMeshPro noteContent;
    NoteInfo noteInfo;
    
    public void UpdateFromNoteInfo() {
        Color textColour;
        ColorUtility.TryParseHtmlString(noteInfo.textColour, out textColour);
        Color bgColour;
        ColorUtility.TryParseHtmlString(noteInfo.backgroundColor, out bgColour);

        noteContent.color = textColour;
        noteContent.text = noteInfo.content;
        bgRenderer.material.SetColor("_Color", bgColour);
        
        UpdateSize();
    }

    public void UpdateSize() {
        // This mesh rebuild makes textBounds match the current text before it is measured.
        noteContent.ForceMeshUpdate();
        var textBounds = noteContent.textBounds;
        Vector2 textBoundsSize = textBounds.size;
        // Pads each axis by 0.15 in total; for example, a 2 × 0.5 text becomes 2.15 × 0.65.
        textBoundsSize.x += .15f;
        textBoundsSize.y += .15f;
        SetSize(textBoundsSize);
        // Rebuilds again so the text lays out inside the resized rect.
        noteContent.ForceMeshUpdate();
    }



    public string noteShownText {
        get { return noteContent.text; }
        set {            
            noteContent.text = value;
        }
    }
    
    
    /// <summary>
    /// One size drives three parts: the collider and background get a 0.05 depth, the text rect
    /// gets the 2D size, and worldSize records it.
    /// </summary>
    void SetSize(Vector2 size) {
        Vector3 unifiedSize = size;
        unifiedSize.z = 0.05f;
        boxCollider.size = unifiedSize;
        bgContainer.transform.localScale = unifiedSize;
        noteContent.rectTransform.sizeDelta = size;
        worldSize = size;
    }
}
