using UnityEngine; public class BayWindowWidget : MonoBehaviour { }
