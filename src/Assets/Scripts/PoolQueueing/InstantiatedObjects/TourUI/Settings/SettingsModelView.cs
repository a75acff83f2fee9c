/*
 * Builds and runs a settings panel. Awake sets up the child accordion, stores its generated
 * sections by their data and wires the close and reset-to-default buttons. ShowVariables creates
 * one view instance per supported variable from the drawer registry, places it under its section's
 * body and stores it by key. Focus checks, refresh, reset and listener registration all loop over
 * that same dictionary. ShowVariables needs Awake to have run first, because it looks up sections
 * that Awake fills.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using AccordionUI;
using UnityEngine.Events;

public class SettingsModelView : MonoBehaviour
{
    [SerializeField]
    private APEXButton resetToDefault;

    public Action doResetDataValues;

    [SerializeField]
    private APEXButton closeButton;

    public APEXButton CloseButton { get { return closeButton; } }

    /// <summary>
    /// Keyed by each variable's dataValueNode key. A second variable with the same key replaces the
    /// first, because ShowVariables assigns through the indexer.
    /// </summary>
    private Dictionary<string, ViewInstance> instances = new Dictionary<string, ViewInstance>();
    /// <summary>
    /// Filled once in Awake with Add, so two generated sections carrying the same data would throw
    /// there.
    /// </summary>
    private Dictionary<SectionViewData, AccordionViewSection> sections = new Dictionary<SectionViewData, AccordionViewSection>();

    private AccordionViewModel m_AccordionViewer;

    public event Action doReset;
    public event Action onClosedPopup;

    private AccordionViewModel AccordionViewer
    {
        get
        {
            // Searches inactive children too and caches the result. Unity's bool test treats a
            // destroyed accordion as missing, so the search runs again.
            m_AccordionViewer = m_AccordionViewer ? m_AccordionViewer : GetComponentInChildren<AccordionViewModel>(true);
            return m_AccordionViewer;
        }
    }

    public bool isFocused
    {
        get
        {
            // Returns true on the first focused instance and false when the dictionary is empty.
            foreach (KeyValuePair<string, ViewInstance> kv in instances)
                if (kv.Value.IsFocused())
                    return true;

            return false;
        }
    }

    public ViewInstance GetViewInstance(string instanceName)
    {
        // Throws KeyNotFoundException for a name that ShowVariables never stored.
        return instances[instanceName];
    }

    private void Awake()
    {
        // Needs a SettingsPopup on the same GameObject. Its finish-close is passed on to
        // onClosedPopup.
        GetComponent<SettingsPopup>().onFinishClose += CallCloseEvent;
        AccordionViewer.Initialize(true);
        AccordionViewer.SetViewMode(SectionViewMode.radioToggle);
        AccordionViewer.SetExpandProtocol(ExpandProtocol.bottom);
        AccordionViewer.SetSectionData(SettingSectionHelper.Sections);
        foreach (AccordionViewSection gen in AccordionViewer.GenerateSections())
            sections.Add(gen.data, gen);

        // This early return also skips the close button's colour setup, not just the reset wiring.
        if (resetToDefault == null)
        {
            Utils.LogError("Unable to Start Reset Without External Data Reset");
            return;
        }

        closeButton.BindSelectableColor();
        closeButton.iconColorBlk = closeButton.colors;

        resetToDefault.BindSelectableColor();
        // Clears the reset button's background, so only its text shows the button's colour states.
        resetToDefault.targetGraphic.color = Color.clear;
        resetToDefault.textColorBlk = resetToDefault.colors;

        resetToDefault.onClick.AddListener(() =>
        {
            PopupUtility.PopupParameters parameters = PopupUtility.CreateParameters();
            parameters.headerTitle = "Hold on!";
            parameters.description = "This will change the setting values to our default settings";
            parameters.btn1Str = "Cancel";
            parameters.btn1Width = 100;
            parameters.btn1Method = null;
            parameters.btn2Str = "Reset to Default";
            parameters.btn2Width = 200;
            // The confirm action resets the external data first and then the views, so each view's
            // ResetValue runs after the new values are in place.
            parameters.btn2Method = () =>
            {
                doResetDataValues.Invoke();

                DoResetView();
            };

            PopupUtility.Show(parameters, false);

            // CloseResetPopUp is subscribed only when the front queued view is the shared popup
            // instance. That handler removes itself again when it runs.
            var view = QueuedPopupViews.Peak();
            if (view == PopupUtility.instance)
                view.onFinishClose += CloseResetPopUp;
        });
    }

    private void OnDestroy()
    {
        // Clearing these events stops subscribers from being called or kept alive after this panel
        // is destroyed.
        doReset = null;
        onClosedPopup = null;
        doResetDataValues = null;
        ViewInstanceHelper.RemoveAllListeners(instances);
    }

    void CallCloseEvent()
    {
        onClosedPopup?.Invoke();
    }

    void CloseResetPopUp()
    {
        QueuedPopupViews.SetBackgroundActive(false);
        QueuedPopupViews.SetActive(false);
        var view = QueuedPopupViews.Peak();
        if (view == PopupUtility.instance) view.onFinishClose -= CloseResetPopUp;

        // Moves the settings object under the transform of the view now at the front of the queue.
        CameraController.self.settings.SetSettingsParent(view.transform);
    }

    public void DoResetView()
    {
        foreach (KeyValuePair<string, ViewInstance> kv in instances)
            kv.Value.ResetValue();
    }

    public void ShowVariables(IEnumerable<VariableViewData> variables)
    {
        Dictionary<string, ItemViewTemplate> drawers = AccordionViewInstanceManager.Instance.drawers;

        // Takes the first Text named SettingLabel, including inactive ones. Each call appends the
        // version again, so calling twice shows it twice.
        var title = (new List<Text>(transform.GetComponentsInChildren<Text>(true))).Find(x => x.name == "SettingLabel");
        if (title != null)
        {
            title.text += " (" + AppVersion.asString + ")";
            ApplyTextTheme.ApplyH1(title);
        }

        foreach (VariableViewData data in variables)
        {
            // Only string, float, bool and int variables continue. Any other type is logged and
            // skipped.
            switch (data.varData.type)
            {
                case VAR_TYPE.STRING:
                case VAR_TYPE.FLOAT:
                case VAR_TYPE.BOOL:
                case VAR_TYPE.INT:
                    break;
                default:
                    Utils.LogError($"Variable: '{data.varData.key}' has unsupported variable type");
                    continue;
            }

            if (drawers.ContainsKey(data.variableView) == false)
            {
                Utils.LogError($"Unable to find Drawer for DrawType: {data.variableView}");
                continue;
            }

            if (sections.ContainsKey(data.section) == false)
            {
                Utils.LogError($"Unable to find Section for DrawType: {data.variableView}");
                continue;
            }

            // The instance is created before its view is checked. One with a null view is logged
            // and never stored.
            var instance = drawers[data.variableView].Create(data);
            var view = instance.view;
            
            var section = sections[data.section];

            if (view == null)
            {
                Utils.LogError($"Variable: '{data.varData.key}' has unsupported drawable");
                continue;
            }

            // Stored under dataValueNode's key, which may differ from the varData key used in the
            // log messages.
            instances[data.dataValueNode.key] = instance;

            view.transform.SetParent(section.BodyContentArea);
            view.transform.localScale = Vector3.one;
        }

        // Rebuilds every section now so the new children are laid out in this frame.
        foreach (var kv in sections)
            LayoutRebuilder.ForceRebuildLayoutImmediate(kv.Value.BodyContentArea);
    }

    public void UpdateViews()
    {
        foreach (ViewInstance instance in instances.Values)
            instance.UpdateView();
    }

    public void AddViewInstancesListener(ViewInstance.ValueChangedDelegate listener)
    {
        ViewInstanceHelper.AddViewInstancesListener(instances, listener);
    }

    public void RemoveViewInstancesListener(ViewInstance.ValueChangedDelegate listener)
    {
        ViewInstanceHelper.RemoveViewInstancesListener(instances, listener);
    }

    public void AddSliderViewInstancesPointerUpListener(SliderViewInstance.SliderPointerUpDelegate listener)
    {
        ViewInstanceHelper.AddSliderViewInstancesPointerUpListener(instances, listener);
    }

    public void RemoveSliderViewInstancesPointerUpListener(SliderViewInstance.SliderPointerUpDelegate listener)
    {
        ViewInstanceHelper.RemoveSliderViewInstancesPointerUpListener(instances, listener);
    }
}
