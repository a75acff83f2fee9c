using UnityEngine; public sealed class ArchWindowTypes : ScriptableObject { }
