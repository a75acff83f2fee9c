using System;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Combine view function display
/// </summary>
public class WallToggleViewModel : MonoBehaviour
{
    /// <summary>
    /// View Index, The first
    /// </summary>
    public const int ALL_UP_VIEW   = 0;
    /// <summary>
    /// View Index, The second
    /// </summary>
    public const int ALL_DOWN_VIEW = 1;
    /// <summary>
    /// View Index, The third
    /// </summary>
    public const int ADJUSTED_VIEW = 2;

    public int CurrentViewIndex { get; private set; }

    public event Action<int> OnChangeView = null;

    [SerializeField]
    private Image currentViewObject = null;
    [SerializeField]
    private RectTransform optionHolder = null;
    [SerializeField]
    private GameObject optionViewTemplate = null;
    [SerializeField]
    private APEXToggle toggler = null;
    
    private Sprite[] wallViewIcons;
    private List<OptionInstance> optionViews = new List<OptionInstance>();

    private void Awake()
    {
        wallViewIcons = Resources.LoadAll<Sprite>("WallViewIcons");

        // Force to close the widget without transition animation
        CloseTransition(false);
        
        // Create Option View instance
        var optionLength = wallViewIcons.Length - 1;
        if (optionLength < 1) throw new NullReferenceException("Null Options for WallView");
        do
        {
            CreateOpenOption();
            optionLength--;
        }
        while(optionLength > 0);

        // Hide the template option
        optionViewTemplate.SetActive(false);

        // Set view targeted 
        SetTargetView(ALL_UP_VIEW);
        SetToggleClick();
        toggler.isOn = false;

        toggler.ApplyDefaultToggleColor();
        toggler.RemoveNavigationMode();
    }
    /// <summary>
    /// Toggle arrow widget is clicked for open
    /// </summary>
    private void SetToggleClick() 
    { 
        toggler.onValueChanged.AddListener( (bool state) => 
        {
            if (state) 
            { 
                OpenTransition(); 
            }
            else 
            { 
                CloseTransition(); 
            }
        });
    }
    /// <summary>
    /// Create option in the list view of the View Widget
    /// </summary>
    /// <returns>New created option</returns>
    private OptionInstance CreateOpenOption() 
    {
        var instance = Instantiate(optionViewTemplate, optionHolder);
        var option = new OptionInstance();
        option.root = instance;

        option.targetIndex = -1;
        option.icon = instance.transform.Find("Icon").GetComponent<Image>();

        var instButton = instance.GetComponentInChildren<APEXButton>();
            option.button = instButton;
            instButton.ApplyButtonColor();
            instButton.RemoveNavigationMode();
        instButton.onClick.AddListener( ()=> OnClicked(option) );

        // Add to the collection
        optionViews.Add(option);

        instance.transform.localScale = Vector3.one;
        return option;
    }

    /// <summary>
    /// Set targeted view
    /// </summary>
    /// <param name="currentIndex">View Identifier</param>
    public void SetTargetView(int currentIndex)
    {
        var totalOptions = wallViewIcons.Length;
        if (currentIndex < 0 || currentIndex > totalOptions - 1) 
        {
            throw new Exception("Out of Bounds Index: " + currentIndex);

        }
        
        currentViewObject.sprite = wallViewIcons[currentIndex];
        CurrentViewIndex = currentIndex;

        // Emit event here
        OnChangeView?.Invoke(currentIndex);

        // Update options sprites
        var currentOption = 0;
        for (var option = 0; option<totalOptions; option++)
        {
            if (option == currentIndex) continue;

            var optionInstance   = optionViews[currentOption];
            optionInstance.icon.sprite = wallViewIcons[option];
            optionInstance.targetIndex = option;

            currentOption++;
        }
    }
    /// <summary>
    /// Internal method for binding with the UI option buttond
    /// </summary>
    private void OnClicked(OptionInstance optionInstance)
    {
        // Set to next targeted view and close the widget
        SetTargetView(optionInstance.targetIndex);
        CloseTransition();

        toggler.isOn = false;
    }
    /// <summary>
    /// Expand Option View Widget
    /// </summary>
    private void OpenTransition()
    {
        optionHolder.DOKill();
        optionHolder.DOScaleY(1, 0.35f)
                    .SetEase(Ease.InOutQuad);
    }
    /// <summary>
    /// Colapse Option View Widget
    /// </summary>
    private void CloseTransition(bool transition = true)
    {
        optionHolder.DOKill();
        if (transition) 
        {
            optionHolder.DOScaleY(0, 0.35f)
                        .SetEase(Ease.InOutQuad);
        }
        else
        {
            optionHolder.DOScaleY(0, 0);
        }
    }

    /// <summary>
    /// Internal class holder for option in the list View
    /// </summary>
    private class OptionInstance
    {
        internal GameObject root;
        internal Button button;
        internal Image icon;
        /// <summary>
        /// targeted view Index
        /// </summary>
        internal int targetIndex;
    }
}
