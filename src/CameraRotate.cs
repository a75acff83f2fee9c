using UnityEngine;
using static Walkthrough2D.Preview.SetupPropertyAreaValues;

public class CameraRotate : MonoBehaviour
{
    public Vector3 center; //Our parent center
    public float distance; //Our distance from our parent
    public Vector3 startAngle = Vector3.zero;

    private float sensitivity = 0.1f; //Our mouse sensitivity
    private bool startedOverUI = false;

    private bool activateRotation = false;
    private Storey storey;
    private Walkthrough2D.Preview.PreviewStructure previewStructure;

    public void Init(Walkthrough2D.Preview.PreviewStructure structure, Storey _storey)
    {
        previewStructure = structure;
        storey = _storey;
        startAngle = previewStructure.startAngle;
        this.transform.localEulerAngles = startAngle;
        this.transform.localPosition = center - (this.transform.localRotation * Vector3.forward) * distance;
        startAngle = this.transform.localEulerAngles;
    }

    void Update()
    {
        if (ApexTouch.touchBegan)
        {
            startedOverUI = CameraController.self.IsOverUI();
        }
        if (startedOverUI || CameraController.self.disclaimerController.IsEditing)
        {
            return;
        }

        if(ApexTouch.IsTouching())
        {
            RotateCamera(ApexTouch.deltaPos.x, ApexTouch.deltaPos.y);
        }
    }

    private void RotateCamera(float deltaX, float deltaY)
    {
        // To make sure our angle is correct we have to give the current angle every time we update our rotator
        Vector3 curAngle = this.transform.localEulerAngles; //Get our eulers each frame

        curAngle += new Vector3(-deltaY, deltaX, 0) * sensitivity;
        if (curAngle.x < 0)
        {
            curAngle.x = 0f;
        }
        else
        {
            if (curAngle.x > 85f)
            {
                curAngle.x = 85f;
            }
        }

        this.transform.localEulerAngles = curAngle; // Apply the eulers to our object's rotation.
        this.transform.localPosition = center - (this.transform.localRotation * Vector3.forward) * distance; //Adjust our camera so it looks at our center each frame
        previewStructure.startAngle = this.transform.localEulerAngles;
        CameraController.self.OnMoved();
    }

    private void OnPreCull()
    {
        Storey.HideAllButOneStorey(storey);
    }

    private void OnPostRender()
    {
        Storey.ShowAllStoreys();
    }
}
