/*
 * Holds string keys naming the accordion's variable view styles for sliders, dropdowns, toggles,
 * input fields and checkboxes.
 */
namespace AccordionUI
{
    public static class VariableViews
    {
        /// <summary>
        /// Each value is the lowercase, underscore-joined form of its constant's name.
        /// </summary>
        public const string
        SLIDER_NORMAL = "slider_normal",
        SLIDER_SIDE_TEXT = "slider_side_text",
        SLIDER_SIDE_ICON = "slider_side_icon",

        DROPDOWN_NORMAL = "dropdown_normal",

        TOGGLE_NORMAL = "toggle_normal",

        RADIO_BUTTONS_INPUT_FIELD = "radio_buttons_input_field",
        INPUT_FIELD_NORMAL = "input_field_normal",

        CHECKBOX_BUTTONS = "checkbox_buttons";
    }
}
