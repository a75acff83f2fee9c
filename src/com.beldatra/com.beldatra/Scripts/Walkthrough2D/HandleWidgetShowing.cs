/*
 * Shows and hides the two joint handle widgets and the measurement overlay of an opening as scene
 * elements are selected or deselected in the sketch. Update only caches the structure as a
 * SketchStructure. LateUpdate first tears down widgets for elements in SceneTrackers.deselected
 * and then builds them for elements in SceneTrackers.hasSelected, so an element in both sets ends
 * up with fresh widgets. While an opening's handles are shown, the measurement of its host wall is
 * destroyed, and it is recreated when the handles go, so the two overlays swap rather than
 * overlap.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D.Sketch
{
	public class HandleWidgetShowing : IUpdateWalkthrough2D, ILateUpdateWalkthrough2D
	{
		/// <summary>
		/// Assigned by Update and read by every other method, so Update must run before LateUpdate.
		/// </summary>
		SketchStructure sketch; 
		Transform widgetHolder;

		void IUpdateWalkthrough2D.Update (W2DStructure structure)
		{
			sketch = structure as SketchStructure;
		}

		private void ShowSelectedOpening()
		{
			HashSet<SceneElement> selected = SceneTrackers.hasSelected;
			// Reread on each call, so handles are parented under whatever holder the sketch has at
			// that moment.
			widgetHolder = sketch.widgetHolder.transform;
			foreach(SceneElement element in selected)
			{
				if (element.HasOpening2D)
				{
					RawOpening op2D = element.opening2D;

					// Openings without a selectable get neither handles nor an opening
					// measurement.
					if (op2D.GetSelectable () != null)
					{
						// Both handles share this one MeasureView, so dragging either one
						// refreshes the same opening measurement.
						MeasureView measure = SetupMeasureView (op2D);
						op2D.startHandle = CreateJointWidget (op2D, true, measure);
						op2D.endHandle = CreateJointWidget (op2D, false, measure);
						ShowOpeningsWallDimension (op2D, false);
					}
				}
			}
		}

		public void ShowOpeningsWallDimension(RawOpening rawOpening, bool show)
		{
			Wall rawOpeninWall = rawOpening.opening.wall;
			WallReference openingWallRef = WallReferenceExtension.GetWallReferenceFromStructure (sketch.walls, sketch, rawOpeninWall);
			if (openingWallRef != null) 
			{
				MeasureView wallMesureView = openingWallRef.entity.GetComponent<MeasureView> ();
				if (wallMesureView != null) 
				{
					// show is false when handles are added and true when they are removed, so the
					// wall and opening measurements are not shown together.
					if (show)
						wallMesureView.measurable.Create ();
					else
						wallMesureView.measurable.Destroy ();
				}
			}

		}

		private MeasureView SetupMeasureView(RawOpening rawOpening)
		{
			// GetOrAddComponent reuses an existing MeasureView, but its measurable is replaced
			// with a new OpeningMeasureable on each call.
			MeasureView view = rawOpening.entity.GetOrAddComponent<MeasureView> ();
			view.measurable = new OpeningMeasureable (sketch, rawOpening);
			view.measurable.Create ();
			return view;
		}

		private HandleWidget CreateJointWidget(RawOpening rawOpening, bool isStartJoint, MeasureView view)
		{
			HandleWidget widget = HandleWidget.Create (WidgetType.JointHandle);

			// Parenting, colour and structure registration come before the behaviours are
			// attached, and the Refresh at the end places the handle at its joint through the same
			// refresher stored on the widget.
			widget.GetTransform().SetParent (widgetHolder);
			widget.SetWidgetColor (UITheme.Colors.scene_widgets.color);

			widget.AddWidgetOnStructure (sketch);

			widget.AddSelectableOnMovementWidgetOnStructure (sketch);

			widget.AttachRawOpening (rawOpening); 

			widget.entity.AddSelectable (new SelectOpeningWidget (sketch, rawOpening.GetSelectable (), widget.GetSelectable(), view));
			widget.entity.AddSelectable (new MoveOpeningWidget (rawOpening, widget, isStartJoint, view));
			OpeningResizeHandlerView refresher = new OpeningResizeHandlerView (widget, rawOpening, isStartJoint, view);
			widget.entity.AddOrGetProceduralView ().SetRefresher (refresher);
			widget.refresher = refresher;
			refresher.Refresh ();

			return widget;
		}

		void ILateUpdateWalkthrough2D.LateUpdate (W2DStructure structure)
		{
			if (SceneTrackers.deselected.Count > 0) 
			{
				HideDeselectedOpening ();
			}

			if (SceneTrackers.hasSelected.Count > 0) 
			{
				ShowSelectedOpening ();
			}
		}

		private void HideDeselectedOpening()
		{
			foreach(SceneElement element in SceneTrackers.deselected)
			{
				if (element.HasOpening2D)
				{
					RawOpening op2D = element.opening2D;
					DestroyOpeningJointWidget (op2D.startHandle);
					DestroyOpeningJointWidget (op2D.endHandle);
					ShowOpeningsWallDimension (op2D, true);
				}
			}
		}

		private void DestroyOpeningJointWidget(HandleWidget widget)
		{
			// Openings that never got handles have null start and end handles, so nothing happens
			// for them.
			if (widget == null) return;
			sketch.widgets.Remove (widget);
			MonoBehaviour.Destroy (widget.go); 
			// The opening measurement is reached through the handle's SelectOpeningWidget, and
			// both handles point at the same MeasureView, so removing the pair destroys the
			// measurement once per handle.
			SelectOpeningWidget sel = widget.GetSelectable().select as SelectOpeningWidget;
			if (sel == null) return;
			sel.viewMeasurable.measurable.Destroy ();
		}
	}
}
