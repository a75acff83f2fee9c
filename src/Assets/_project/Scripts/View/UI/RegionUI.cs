using TMPro;
using APEX;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Interativa entre os sistema das Regiões (Region )
/// e UI
/// </summary>
public class RegionUIView : MonoBehaviour
{
    /// <summary>
    /// Foco da seleção da regiδo atual
    /// </summary>
    private string shownRegionFocus => focusedRegion.options[focusedRegion.value].text;

    [Header("Region Selection")]
    /// <summary>
    /// Opçυes para escolher a a regiΰo afetada pelo 
    /// usuαrio
    /// </summary>
    [SerializeField]
    private TMP_Dropdown focusedRegion = null;

    [Header("Region Management")]
    /// <summary>
    /// Conjunto de UI que controla a criaτπo, deleτπo e 
    /// alteraτπo dos dados da Regiδo
    /// </summary>
    [SerializeField]
    private GameObject  regionManageSection = null;
    /// <summary>
    /// Criar Nova Regiδo
    /// </summary>
    [SerializeField]
    private APEXButton newRegion    = null;
    /// <summary>
    /// Editar a Regiλo atual
    /// </summary>
    [SerializeField]
    private APEXButton editRegion   = null;
    /// <summary>
    /// Deletar a Regiτπo escolhida 
    /// </summary>
    [SerializeField]
    private APEXButton deleteRegion = null;

    /// <summary>
    /// Verificar se a Regiτπo serα novz
    /// </summary>
    private bool isNew;

    [Header("Region Name Changes")]
    /// <summary>
    /// UI para alteraτπo do nome da Regiδo.
    /// Altere o nome ou digite uma nova
    /// </summary>
    [SerializeField]
    private GameObject setNameSection = null;
    /// <summary>
    /// Input field para alteraτπo do nome o nome da Regiδo
    /// </summary>
    [SerializeField]
    private TMP_InputField setNameField   = null;
    /// <summary>
    /// Botπo para concluir a alteraτπo da Regiτπo atual
    /// </summary>
    [SerializeField]
    private APEXButton acceptEdit     = null;
    /// <summary>
    /// Botπo para cancelar a alteraτπo da Regiτπo atual
    /// </summary>
    [SerializeField]
    private APEXButton cancelEdit     = null;

    [Header("Region Linking")]
    /// <summary>
    /// Selecˆo de Regiˆo para Ligar 
    /// </summary>
    [SerializeField]
    private TMP_Dropdown selectedRegionLink = null;
    /// <summary>
    /// Part da UI que ira controlar as apelicaτυes 
    /// das regiυes selecionadas
    /// </summary>
    [SerializeField]
    private GameObject linkRegionSection = null;

    [Header("Applied Region")]
    /// <summary>
    /// Template de uma Regiδo que foi aplicada
    /// </summary>
    [SerializeField]
    private GameObject appliedRegionTemplate = null;
    [SerializeField]
    private RectTransform appliedRegionsContent = null;

    private int currentFocusIndex = -1,
                currentLinkIndex  = -1;
    
    private UIEvents listener = DEFAULT_LISTENER;
    private static readonly UIEvents DEFAULT_LISTENER = new DefaultUIEvents();
    private static string[] EMPTY_NAMES = new string[0];

    private void Awake()
    {
        // Inicializa os keys da Region no options do componente da UI
        ResetRegionOptions();

        // Oculta a secλo de cριdito da Regiπo
        ShowRegionManage();
        
        // Desabilitar as opτυes de Link ou Desfacer link de Regιo atθ determinado
        EnableLinkOptions(false);

        // Garantir tos UI para as Regiυes
        editRegion.interactable   = 
        deleteRegion.interactable = false;

        // Listeners
        focusedRegion.onValueChanged  .AddListener(OnRegionFocusChanged);
        selectedRegionLink.onValueChanged.AddListener(OnLinkChanged);

        //Default UI
        newRegion   .onClick.AddListener( OnNewClick );
        editRegion  .onClick.AddListener( OnEditClick );
        deleteRegion.onClick.AddListener( OnDeleteClick );

        acceptEdit  .onClick.AddListener( OnAcceptClick );
        cancelEdit  .onClick.AddListener( OnCancelClick );
    }

    /// <summary>
    /// Quando nova Regiτπo foi selecionada pelo o
    /// usuαrio
    /// </summary>
    private void OnRegionFocusChanged(int index) {
        if (index < 0) return;
        
        bool enabled = index > 0;
            editRegion  .interactable =
            deleteRegion.interactable = enabled;
        
        bool skip = currentFocusIndex == index;
        if (skip) return; 
        listener.OnChangeFocus(shownRegionFocus);
        currentFocusIndex = index;
    }

    private void OnLinkChanged(int index) {
        if (index < 0) return;

        bool skip = index == currentLinkIndex;
        if (skip) return;

        var regionOptions = selectedRegionLink.options;
        int removeOption  = regionOptions.Count-1;
        if (index < removeOption) listener.OnChangeRegionLink(regionOptions[index].text);
        else if (index == removeOption) listener.OnRemoveAllRegionLink();

        currentLinkIndex = index;
    }

    /// <summary>
    /// Criar uma nova Regiδo
    /// </summary>
    private void OnNewClick()     
    { 
        isNew = true; 
        ShowSetNameField(); 
    }
    /// <summary>
    /// Deletar a Regiτπo Atual
    /// </summary>
    private void OnDeleteClick()  
    { 
        listener.OnDeleteRegion(shownRegionFocus); 
    }
    /// <summary>
    /// Editar o Nomeda Regisˆo Atual 
    /// </summary>
    private void OnEditClick()   
    { 
        isNew = false; 
        ShowSetNameField();
    }
    private void ShowSetNameField()
    {
        // Clear edit field before show
        setNameField.text = null;

        setNameSection.SetActive(true);
        regionManageSection.SetActive(false);
    }
    private void OnAcceptClick()
    {
        var setName = setNameField.text;

        if (isNew)
        {
            listener.OnNewRegion(setName);
        }
        else
        {
            listener.OnEditRegion(shownRegionFocus, setName);
        }
        
        ShowRegionManage();
    }
    private void OnCancelClick() 
    { 
        ShowRegionManage(); 
    }
    /// <summary>
    /// Concluindo a alteraτπo do nome da Regισo 
    /// </summary>
    private void ShowRegionManage() 
    {
        regionManageSection.SetActive(true);
        setNameSection.SetActive(false);
    }

    /// <summary>
    /// Set Listener external
    /// Steal old listener 
    /// </summary>
    /// <param name="newListener">External Object for listen</param>
    public void SetListener(UIEvents newListener)
    {
        this.listener = newListener ?? DEFAULT_LISTENER;
    }

    public void ResetRegionOptions()
    {
        RefreshFocusedRegionOptions(EMPTY_NAMES);
    }

    public void RefreshFocusedRegionOptions(string[] names, int selected = -1)
    {
        var listener = this.listener;
        this.listener = DEFAULT_LISTENER;

        focusedRegion.options.Clear();
        focusedRegion.ClearOptions();

        var focusNames = new List<string>();
            focusNames.Add("NONE");
            focusNames.AddRange(names);
        focusedRegion.AddOptions(focusNames);

        int currentIndex = selected + 1;
        if (currentIndex > -1 && currentIndex < focusNames.Count)
        {
            this.focusedRegion.value = this.currentFocusIndex = currentIndex;
        }
        else
        {
            Utils.LogWarning("RegionFocus Index setting with out of range valua");
        }

        this.listener = listener;
    } 

    public void EnableLinkOptions(bool state)
    {
        linkRegionSection.SetActive(state);
    }
    public void RefreshLinkedRegionOptions(string[] optionNames, string[] appliedNames, int selected = 0)
    {
        var listener = this.listener;
        this.listener = DEFAULT_LISTENER;
        
        selectedRegionLink.ClearOptions();
        selectedRegionLink.options.Clear();

        var regionsChunk = new List<string>();
            regionsChunk.Add("SELECT A REGION");
            regionsChunk.AddRange(optionNames);
            regionsChunk.Add("REMOVE ALL");
        selectedRegionLink.AddOptions(regionsChunk);

        // Refrsh applied regions
        RefreshAppliedRegions(appliedNames);

        this.selectedRegionLink.value = this.currentLinkIndex = selected;

        this.listener = listener;
    }
    public void RemoveAppliedRegions()
    {
        RefreshAppliedRegions(EMPTY_NAMES);
    }
    public void RefreshAppliedRegions(string[] names)
    {
        appliedRegionsContent.DestroyChilds();
        foreach (var name in names)
        {
            var item = Instantiate(appliedRegionTemplate);
            item.      SetActive(true);
            item.transform.SetParent(appliedRegionsContent, false);
            
            var itemText = item.GetComponentInChildren<TextMeshProUGUI>();
            itemText.text = name;

            var itemButton = item.GetComponentInChildren<APEXButton>();
            var localName = name; // For safe reference
                itemButton.onClick.AddListener( ()=> listener.OnAppliedRegionRemoved(localName) );
        }
    }

    /// <summary>
    /// Internal interface for listen changes in the UI
    /// </summary>
    public interface UIEvents
    {
        void OnChangeFocus(string name);
        void OnNewRegion(string name);
        void OnDeleteRegion(string name);
        void OnEditRegion(string previous, string current);
        void OnRemoveAllRegionLink();
        void OnChangeRegionLink(string name);
        void OnAppliedRegionRemoved(string name);
    }

    /// <summary>
    /// Default Listener
    /// </summary>
    private class DefaultUIEvents : UIEvents
    {
        public void OnChangeFocus(string name) { /* NO-OP */ }
        public void OnNewRegion(string name) { /* NO-OP */ }
        public void OnDeleteRegion(string name) { /* NO-OP */ }
        public void OnEditRegion(string previous, string current) { /* NO-OP */ }
        public void OnChangeRegionLink(string name){ /* NO-OP */ }
        public void OnRemoveAllRegionLink() { /* NO-OP */ }
        public void OnAppliedRegionRemoved(string name) { /* NO-OP */ }
    }
}
