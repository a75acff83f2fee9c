using UnityEngine;

public class RotateObject : MonoBehaviour
{
    // FOR TESTING PURPOSES ONLY
    //   Turn on/off rotation of the preview object with ctrl+k
    //   Drag to rotate
    private float _sensitivity = 0.2f; //Our mouse sensitivity
    private bool activateRotation = false;
    private bool startedOverUI = false;

    void Update()
    {
        if ((Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftControl)) && Input.GetKeyDown(KeyCode.K))
        {
            activateRotation = !activateRotation;
        }

        if (!activateRotation)
        {
            return;
        }

        if (ApexTouch.touchBegan)
        {
            startedOverUI = CameraController.self.IsOverUI();
        }
        if (startedOverUI)
        {
            return;
        }

        if (ApexTouch.IsTouching())
        {
            Vector3 rotate = new Vector3(ApexTouch.deltaPos.y, -ApexTouch.deltaPos.x, 0f) * _sensitivity;
            gameObject.transform.Rotate(rotate); //Rotate the object
        }
    }
}
