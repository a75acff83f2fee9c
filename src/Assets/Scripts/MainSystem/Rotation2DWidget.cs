/*
 * Wraps a 3D RotationWidget GameObject in a widget entity that rotates one target object in the 2D
 * walkthrough and sketch structures. The static Create builds the entity, attaches this component,
 * sets the widget type and calls Initialise. Only after that does it point the entity's core at
 * the widget GameObject. Initialise ties the 3D widget to the target, registers it with the
 * structure and adds the move and select selectables. Show, Hide and Destroy then switch the
 * GameObject on and off, and Destroy also detaches it from the entity.
 */
using Walkthrough2D;
using Walkthrough2D.Sketch;

using UnityEngine;

public class Rotation2DWidget:Widget
					
{
    private GameObject _objectToRotate;
    private RotationWidget _rotation3DWidget;
	
	
	
	/// <summary>
	/// The widget is looked up lazily from the GameObject. The lookup runs again whenever the
	/// cached reference is null.
	/// </summary>
	public RotationWidget rotation3DWidget
    {
        get
        {
            if (_rotation3DWidget == null)
            {
                _rotation3DWidget = go.GetComponent<RotationWidget>();
            }
            return _rotation3DWidget;
        }
    }
	
	
	
	
	
    public static Rotation2DWidget Create(W2DStructure sketcher,
        GameObject rotationWidgetGO,
        GameObject objectToRotateGO,
        Selectable rotatedObjectSelectable)
    {
        var entity = BaseEntity.Create();

        var widget = BaseEntity.AddComponent<Rotation2DWidget>(entity);
        widget.go = rotationWidgetGO;
        widget.collider = null;


        widget.type = WidgetType.Rotation;
        // `go` must already be assigned here, because Initialise reads the RotationWidget
        // component from it.
        widget.Initialise(sketcher, objectToRotateGO, rotatedObjectSelectable);


        entity.core.SetCore(rotationWidgetGO);

        return widget;
    }

    private  void Initialise(W2DStructure sketcher,GameObject objectToRotate,Selectable  rotatedObjectSeletable)
    {
        _rotation3DWidget = go.GetComponent<RotationWidget>();
        _objectToRotate = objectToRotate;
        rotation3DWidget.UpdateObjectRadius(_objectToRotate);
        rotation3DWidget.SetObjectToFollow(_objectToRotate);

        this.AddWidgetOnStructure(sketcher);
        this.AddSelectableOnRotationWidget(sketcher, _objectToRotate);

        // The move behaviour depends on the structure. Sketch structures get MoveRotationWidget,
        // and any other structure gets MoveRotationWidgetObject.
        if (sketcher is SketchStructure)
        {
            entity.AddSelectable(new MoveRotationWidget(this, _objectToRotate));
        }
        else
        {
            entity.AddSelectable(new MoveRotationWidgetObject(this, _objectToRotate));
        }

        entity.AddSelectable(new SelectRotationWidget(sketcher, this,rotatedObjectSeletable));
    }

    public void Show()
    {
        // Without a target there is nothing to follow, so the widget stays hidden.
        if (_objectToRotate == null)
            return;
        go.SetActive(true);
        // The widget is re-synced to the target each time it is shown, so any movement made while
        // it was hidden is picked up.
        rotation3DWidget.FollowSelectedObject();
    }

    public void Hide()
    {
        go.SetActive(false);
    }
	
	
	public void Destroy()
	{
		go.SetActive(false);
		
		// This resets the widget's layer to the general Widget layer and clears the entity's core.
		// The GameObject itself is kept and only deactivated.
		rotation3DWidget.gameObject.layer = UnityLayer.Widget;
		entity.core.SetCore(null);
		
	}

    public static void
        RemoveAllRotation2DWidget(System.Collections.Generic.List<Widget> widgets)
    {
		
		// The list is only read, not changed. A widget must both carry the Rotation type and be a
		// Rotation2DWidget to be torn down.
		foreach (var w in widgets)
        {
            if (w.type == WidgetType.Rotation)
            {
				
				if (w is Rotation2DWidget)
				{
					Rotation2DWidget rotation2DWidget = (Rotation2DWidget)w;
					rotation2DWidget.Destroy();
				}
            }
        }
		
    }
}
