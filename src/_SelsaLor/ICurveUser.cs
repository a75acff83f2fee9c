using UnityEngine;

/// <summary>
/// The owner of a Curve: gives the curve its end points, chord direction and name.
/// </summary>
public interface ICurveUser
{
    Vector3 GetCurveStart();
    Vector3 GetCurveEnd();
    Vector3 GetChordDirection();
    string GetCurveName();
}
