/*
 * Cancels a button press when the pointer travels too far between press and release, so that a
 * drag that starts on the button does not also count as a click. The pointer-down handler stores
 * the start position, and the pointer-up handler measures the distance from it.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Walkthrough2D
{
    [RequireComponent(typeof(APEXButton))]
    public sealed class FixedButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        private Vector2 _initialPointerPosition;
        private const float CM_SENSITIVITY = 0.5f;

        void IPointerDownHandler.OnPointerDown(PointerEventData eventData)
        {
            _initialPointerPosition = eventData.position;
        }

        void IPointerUpHandler.OnPointerUp(PointerEventData eventData)
        {
            //If the distance between OnPointerDown and OnPointerUp is more than 0.5CM, invalidate the button press.
            if (ScalarConversion.PixelsToCentimeters(Vector2.Distance(_initialPointerPosition, eventData.position)) > CM_SENSITIVITY)
            {
                // Converting pixels to centimetres makes the limit a physical distance on screen
                // rather than a pixel count. Any release more than 0.5 cm from the press therefore
                // suppresses the click.
                eventData.eligibleForClick = false;
            }
        }
    }
}
