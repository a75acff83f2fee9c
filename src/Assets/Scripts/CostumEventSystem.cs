/*
 * Forwards each pointer press this object receives to one static callback that all instances
 * share.
 */
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// 意図：マウスボタンの押下を検出するためのイベントシステムを拡張したクラス
/// </summary>
public class CostumEventSystem : MonoBehaviour, IPointerDownHandler
{
    public static System.Action onPointerDown;

    public void OnPointerDown(PointerEventData eventData)
    {
        // Does nothing when no handler is subscribed.
        onPointerDown?.Invoke();
    }
}
