using System.Collections.Generic;
using UnityEngine;

public static class ApexTouch
{
  public static int numTouches = 0;
  public static bool touchBegan = false;
  public static bool touchEnded = false;
  private static bool isTouching = false;       // use .IsTouching()
  public static bool touchBegan2 = false;
  public static bool touchEnded2 = false;
  public static bool isTouching2 = false;
  public static Vector2 touchPos = Vector2.zero;
  public static Vector2 touchPos2 = Vector2.zero;
  public static Vector2 prevTouchPos = Vector2.zero;
  public static Vector2 prevTouchPos2 = Vector2.zero;
  public static Vector2 startTouchPos = Vector2.zero;
  public static Vector2 startTouchPos2 = Vector2.zero;

  public static Vector2 prevMousePos = Vector2.zero;
  public static bool prevMouseValid = false;
  public static bool appHasFocus = true;                // use with mouse inputs

  private static Dictionary<int, Vector2> fingerToPrevTouch;
  public static Vector2 deltaPos { get { return touchPos - prevTouchPos; } }
  public static Vector2 deltaPos2 { get { return touchPos2 - prevTouchPos2; } }

  //--------------------------------------

  public static void Init()
  {
    fingerToPrevTouch = new Dictionary<int, Vector2>();
  }

  public static void OnFocus(bool focus)
  {
    appHasFocus = focus;
    prevMouseValid = false;
  }

  public static bool IsMouseOnScreen()
  {
    if (!prevMouseValid)
      return false;

    return prevMousePos.x >= 0 && prevMousePos.x < Screen.width && prevMousePos.y >= 0 && prevMousePos.y < Screen.height;
  }

  public static bool IsTouching()   //returns true if we're touching the screen OR the mouse
  {
    return isTouching || Input.GetMouseButton(0) || Input.touchCount > 0;
  }


  private static void UpdateTouchPositions()
  {
    prevMousePos = Input.mousePosition;
    if (appHasFocus)
      prevMouseValid = true;

    // update previous touch data for normal touches and... ALSO for the ones that make pan/zoom easier
    fingerToPrevTouch.Clear();
    for (int t = 0; t < Input.touchCount; t++)
    {
      Touch touch = Input.GetTouch(t);
      fingerToPrevTouch.Add(touch.fingerId, touch.position);
    }
  }
  /// <summary>
  /// Call this in Update()
  /// </summary>
  public static void UpdateTouches()
  {
    int lastTouches = numTouches;
    numTouches = Input.touchCount;
    if (numTouches == 4 && lastTouches != numTouches)     // 4 touches toggle FPS mode
      CameraController.self.ToggleFPS();

    prevTouchPos = touchPos;

    // Initialize to false
    touchBegan = touchEnded = false;
    touchBegan2 = touchEnded2 = false;
    touchPos = touchPos2 = Vector2.zero;

    if (numTouches == 1 || numTouches == 2)   // track 2 touches correctly, even w/one on top of screen and other on bottom
    {
      //
      // TOUCH 1
      //

      Touch t = Input.GetTouch(0);
      touchBegan = !isTouching && (t.phase == TouchPhase.Began || lastTouches < 1);   // if the touch Began or there was no touch before...
      touchEnded = isTouching && t.phase == TouchPhase.Ended;                         // was there a touch before and now touch ended

      touchPos = t.position;
      if (!fingerToPrevTouch.TryGetValue(t.fingerId, out prevTouchPos))  // use fingerToPrevTouch.  It's faster and a little safer
        prevTouchPos = t.position;


      //
      // TOUCH 2
      //

      if (numTouches == 2)
      {
        Touch t2 = Input.GetTouch(1);
        touchBegan2 = !isTouching2 && (t2.phase == TouchPhase.Began || lastTouches < 2);    // if the touch Began or there was no second touch before...
        touchEnded2 = isTouching2 && t2.phase == TouchPhase.Ended;                          // was there a touch before and now touch ended

        touchPos2 = t2.position;
        if (!fingerToPrevTouch.TryGetValue(t2.fingerId, out prevTouchPos2))
          prevTouchPos2 = t2.position;
      }
    }
    else    // no touch, so do simulated mouse touch
    {
      touchBegan = !isTouching && (Input.GetMouseButtonDown(0));
      touchEnded = isTouching && (Input.GetMouseButtonUp(0));

      touchPos = Input.mousePosition;
      if (!prevMouseValid)
        prevTouchPos = prevMousePos = touchPos;

    }


    // touch detection fix
    if (isTouching && numTouches < 1 && !Input.GetMouseButton(0))      //  EMERGENCY CHECK - end the touch via mouse being up if I missed the numTouches check
      touchEnded = true;


    // once we've set all the flags... update our touch values
    if (touchBegan)
    {
      isTouching = true;
      startTouchPos = touchPos;
      prevTouchPos = touchPos;
    }
    if (touchEnded)
    {
      isTouching = false;
      touchPos = prevTouchPos;
    }


    if (isTouching2 && numTouches < 2)      //  EMERGENCY CHECK - end the second touch if I missed the numTouches check
      touchEnded2 = true;

    if (touchBegan2)
    {
      isTouching2 = true;
      startTouchPos2 = touchPos2;
      prevTouchPos2 = touchPos2;
    }
    if (touchEnded2)
    {
      isTouching2 = false;
      touchPos2 = prevTouchPos2;
    }

    UpdateTouchPositions();
  }
}
