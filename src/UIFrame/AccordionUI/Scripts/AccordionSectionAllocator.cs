/*
 * Creates accordion sections from a template and tracks the live ones in activeItems. With pooling
 * on, Destroy hides sections and queues them for Create to reuse; otherwise it destroys their
 * GameObjects.
 */
using UnityEngine;

namespace AccordionUI {
	public class AccordionSectionAllocator : SimPool<AccordionViewSection> {
		public System.Collections.Generic.IEnumerable<AccordionViewSection> Sections => this.activeItems;

		public int SectionCount => activeItems.Count;

		GameObject template;
		bool isPooled = true;

		public AccordionSectionAllocator(bool isPooled, GameObject template) {
			this.template = template;
			this.isPooled = isPooled;
		}

		private AccordionViewSection CreateNew() {
			return MonoBehaviour.Instantiate(template).GetComponent<AccordionViewSection>();
		}

		public override AccordionViewSection Create() {
			AccordionViewSection viewSection = null;

			// A queued section is reused only when pooling is on and one is waiting; otherwise the
			// template is instantiated again.
			viewSection = isPooled && HasPooledItem ? GetPooledItem() : CreateNew();
			viewSection.gameObject.SetActive(true);
			activeItems.Add(viewSection);

			return viewSection;
		}

		public void DestroyAll() {
			// Each Destroy call removes the last item from activeItems, so the loop ends once the
			// list is empty.
			while (activeItems.Count > 0) {
				var index = activeItems.Count - 1;
				this.Destroy(activeItems[index]);
			}
		}

		public override bool Destroy(AccordionViewSection target) {
			// A second release of the same section returns false, so it is never queued twice.
			if (!activeItems.Contains(target)) {
				return false;
			}

			activeItems.Remove(target);

			if (isPooled) {
				inactiveItems.Enqueue(target);
				target.gameObject.SetActive(false);
			}
			else {
				MonoBehaviour.Destroy(target.gameObject);
			}

			return true;
		}
	}
}
