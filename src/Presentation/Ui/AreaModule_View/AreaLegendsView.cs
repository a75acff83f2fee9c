/*
 * Legend panel with two rows, low ceiling and unusable space; each public method just shows, hides
 * or recolours one of the two serialized rows.
 */
using UnityEngine;
using UnityEngine.UI;

public class AreaLegendsView : MonoBehaviour
{
    [SerializeField] EntryView lowCeiling;
    [SerializeField] EntryView unusableSpace;

    public void EnableLowCeiling(bool state)
    {
        lowCeiling.SetActive(state);
    }

    public void SetLowCeilingColor(Color color)
    {
        lowCeiling.SetColor(color);
    }

    public void EnableUnusableSpace(bool state)
    {
        unusableSpace.SetActive(state);
    }

    public void SetUnusableColor(Color color)
    {
        unusableSpace.SetColor(color);
    }

    /// <summary>
    /// Serializable so the inspector can assign each row's root object and its colour image
    /// directly.
    /// </summary>
    [System.Serializable]
    class EntryView
    {
        public GameObject entry;
        public Image legendColor;

        internal void SetActive(bool state)
        {
            entry.SetActive(state);
        }

        internal void SetColor(Color color)
        {
            legendColor.color = color;
        }
    }
}
