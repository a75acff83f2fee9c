// Stand-in for UnityEngine.TouchScreenKeyboard (Unity is not here): no keyboard is shown; Open returns an object
// whose text the host (a test) types into and whose active flag it clears to close it (then done is true).
namespace UnityEngine
{
    public class TouchScreenKeyboard
    {
        bool isActive;

        TouchScreenKeyboard(string text, TouchScreenKeyboardType keyboardType)
        {
            this.text = text ?? "";
            type = keyboardType;
            isActive = true;
        }

        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType = TouchScreenKeyboardType.Default,
            bool autocorrection = true, bool multiline = false, bool secure = false, bool alert = false, string textPlaceholder = "")
        {
            return new TouchScreenKeyboard(text, keyboardType);
        }

        public static bool isSupported { get { return Application.isMobilePlatform; } }

        public string text { get; set; }

        public TouchScreenKeyboardType type { get; private set; }

        public bool active
        {
            get { return isActive; }
            set
            {
                if (isActive && !value) done = true;
                isActive = value;
            }
        }

        public bool done { get; private set; }
    }
}
