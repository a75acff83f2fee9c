using UnityEngine; public sealed class ArchEmptyOpeningTypes : ScriptableObject { }
