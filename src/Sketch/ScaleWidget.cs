using UnityEngine; public class ScaleWidget : MonoBehaviour { }
