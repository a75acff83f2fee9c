/*
 * Applies one listener change to every ViewInstance in a dictionary, so a caller can add or remove
 * a handler across a whole set of views in one call. The keys are ignored and only the values are
 * visited. The general value-changed pair acts on every instance. The slider pairs act only on
 * instances that are SliderViewInstance and skip the rest without error, which lets a mixed
 * dictionary be passed as it is. RemoveAllListeners clears every handler, including ones added
 * elsewhere.
 */
using System.Collections.Generic;

namespace AccordionUI {
	public static class ViewInstanceHelper {
        /// <summary>
        /// Adding through ViewInstance.AddListener never stacks duplicates, so calling this again
        /// with the same listener is harmless.
        /// </summary>
        public static void AddViewInstancesListener(Dictionary<string, ViewInstance> instances, ViewInstance.ValueChangedDelegate listener)
		{
			foreach(var instance in instances.Values){
				(instance).AddListener(listener);
			}
		}

		public static void RemoveViewInstancesListener(Dictionary<string, ViewInstance> instances, ViewInstance.ValueChangedDelegate listener)
		{
			foreach(var instance in instances.Values){
				(instance).RemoveListener(listener);
			}
		}

		/// <summary>
		/// Only SliderViewInstance entries receive the pointer-down listener, and all other view
		/// types are left untouched.
		/// </summary>
		public static void AddSliderViewInstancesPointerDownListener(Dictionary<string, ViewInstance> instances, SliderViewInstance.SliderPointerDownDelegate listener){
			foreach(var instance in instances.Values){
				if(instance is SliderViewInstance){
					(instance as SliderViewInstance).AddSliderPointerDownListener(listener);
				}
			}
		}

		/// <summary>
		/// Undoes the add above for the same slider entries, and all other view types are skipped.
		/// </summary>
		public static void RemoveSliderViewInstancesPointerDownListener(Dictionary<string, ViewInstance> instances, SliderViewInstance.SliderPointerDownDelegate listener){
			foreach(var instance in instances.Values){
				if(instance is SliderViewInstance){
					(instance as SliderViewInstance).RemoveSliderPointerDownListener(listener);
				}
			}
		}
		
		/// <summary>
		/// The same pattern as pointer-down, but for the pointer-up listener.
		/// </summary>
		public static void AddSliderViewInstancesPointerUpListener(Dictionary<string, ViewInstance> instances, SliderViewInstance.SliderPointerUpDelegate listener){
			foreach(var instance in instances.Values){
				if(instance is SliderViewInstance){
					(instance as SliderViewInstance).AddSliderPointerUpListener(listener);
				}
			}
		}

		public static void RemoveSliderViewInstancesPointerUpListener(Dictionary<string, ViewInstance> instances, SliderViewInstance.SliderPointerUpDelegate listener){
			foreach(var instance in instances.Values){
				if(instance is SliderViewInstance){
					(instance as SliderViewInstance).RemoveSliderPointerUpListener(listener);
				}
			}
		}

		/// <summary>
		/// Drag-start listeners go only to slider instances.
		/// </summary>
		public static void AddSliderViewInstancesDragStartListener(Dictionary<string, ViewInstance> instances, SliderViewInstance.SliderDragStartDelegate listener){
			foreach(var instance in instances.Values){
				if(instance is SliderViewInstance){
					(instance as SliderViewInstance).AddSliderDragStartListener(listener);
				}
			}
		}

		public static void RemoveSliderViewInstancesDragStartListener(Dictionary<string, ViewInstance> instances, SliderViewInstance.SliderDragStartDelegate listener){
			foreach(var instance in instances.Values){
				if(instance is SliderViewInstance){
					(instance as SliderViewInstance).RemoveSliderDragStartListener(listener);
				}
			}
		}

		/// <summary>
		/// Dragging listeners go only to slider instances, and the matching remove follows below.
		/// </summary>
		public static void AddSliderViewInstancesDraggingListener(Dictionary<string, ViewInstance> instances, SliderViewInstance.SliderDraggingDelegate listener){
			foreach(var instance in instances.Values){
				if(instance is SliderViewInstance){
					(instance as SliderViewInstance).AddSliderDraggingListener(listener);
				}
			}
		}

		public static void RemoveSliderViewInstancesDraggingtListener(Dictionary<string, ViewInstance> instances, SliderViewInstance.SliderDraggingDelegate listener){
			foreach(var instance in instances.Values){
				if(instance is SliderViewInstance){
					(instance as SliderViewInstance).RemoveSliderDraggingListener(listener);
				}
			}
		}
		
		/// <summary>
		/// End-drag listeners go only to slider instances.
		/// </summary>
		public static void AddSliderViewInstancesEndDragListener(Dictionary<string, ViewInstance> instances, SliderViewInstance.SliderEndDragDelegate listener){
			foreach(var instance in instances.Values){
				if(instance is SliderViewInstance){
					(instance as SliderViewInstance).AddSliderEndDragListener(listener);
				}
			}
		}

		public static void RemoveSliderViewInstancesEndDragtListener(Dictionary<string, ViewInstance> instances, SliderViewInstance.SliderEndDragDelegate listener){
			foreach(var instance in instances.Values){
				if(instance is SliderViewInstance){
					(instance as SliderViewInstance).RemoveSliderEndDragListener(listener);
				}
			}
		}

        /// <summary>
        /// Calls each instance's virtual RemoveAllListeners, so a subclass override can clear more
        /// than the value-changed event.
        /// </summary>
        public static void RemoveAllListeners(Dictionary<string, ViewInstance> instances){
			foreach(var instance in instances.Values){
				instance.RemoveAllListeners();
			}
		}
	}
}
