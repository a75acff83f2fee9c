using UnityEngine; public class ReadIFC : MonoBehaviour { }
