/*
 * Generic popup with a header, body text, a close button and option buttons. All are exposed
 * through properties so callers can fill them. ResetButtons prepares the popup for reuse.
 */
using UnityEngine;
using UnityEngine.UI;

public class ButtonPopupView : MonoBehaviour
{
	[SerializeField] private Text headerText;
	[SerializeField] private APEXButton closeButton;
	[SerializeField] private Text bodyText;
	[SerializeField] private ButtonOptionView options;
	public Text HeaderText => headerText;
	public APEXButton CloseButton => closeButton;
	public Text BodyText => bodyText;
	public ButtonOptionView Options => options;
	
	public Image HeaderBackground => headerBG;
	[SerializeField] private Image headerBG;

	private void Awake()
	{
		closeButton.BindSelectableColor();
		
		HeaderBackground.Bind_Get_MAIN_Background();
		
		HeaderText.color = Color.white;
	}

	public void ResetButtons()
	{
		// Only listeners added in code are removed.
		CloseButton.onClick.RemoveAllListeners();
		Options.ClearOptions();
		Options.RemoveShownItems();
	}
}
