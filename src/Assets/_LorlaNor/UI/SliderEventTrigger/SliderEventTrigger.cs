/// <summary>
/// Class for slider interactions in UI elements
/// with notifications when the users start, end their interaction 
/// with the slider
/// </summary>
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

//Slider Event Trigger, because there is no event trigger for slider UI element, 
//we have to implement this function for ourself
public class SliderEventTrigger : MonoBehaviour, IEndDragHandler, IBeginDragHandler, IDragHandler
{
  public GameObject sliderObj;

  public delegate void OnSliderDragStartDelegate (PointerEventData data, GameObject sliderObject);
  public delegate void OnSliderDraggingDelegate (PointerEventData data, GameObject sliderObject);
  public delegate void OnSliderEndDragDelegate (PointerEventData data, GameObject sliderObject);

  public static event OnSliderDragStartDelegate _onSliderDragStart;
  public static event OnSliderDraggingDelegate _onSliderDragging;
  public static event OnSliderEndDragDelegate _onSliderEndDrag;

  public void RemoveSliderListener() {
    _onSliderDragStart = null;
    _onSliderDragging = null;
    _onSliderEndDrag = null;
  }

  #region IPointer handler
  public void OnBeginDrag(PointerEventData data)
  {
    if (_onSliderDragStart != null)
      _onSliderDragStart(data, gameObject);
  }

  public void OnDrag(PointerEventData data)
  {
    if (_onSliderDragging != null)
      _onSliderDragging (data, gameObject);
  }
  public void OnEndDrag(PointerEventData data)
  {
    if (_onSliderEndDrag != null)
      _onSliderEndDrag(data, gameObject);
  }

  #endregion
}
