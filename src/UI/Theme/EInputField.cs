using UnityEngine.UI;

// The InputField of the themed input fields (APEXInputField); the theme tints it through ApplyButtonTheme.
public class EInputField : InputField
{
}
