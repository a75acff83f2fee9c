using UnityEngine;
using UnityEngine.EventSystems;

namespace Walkthrough2D
{
	/// <summary>
	/// Tells whether its button is being held down (for actions repeated while it is held).
	/// </summary>
	public class ContinuousButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
	{
		public bool isPressing { get; private set; }

		public void OnPointerDown(PointerEventData eventData)
		{
			isPressing = true;
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			isPressing = false;
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			isPressing = false;
		}

		private void OnDisable()
		{
			isPressing = false;
		}
	}
}
