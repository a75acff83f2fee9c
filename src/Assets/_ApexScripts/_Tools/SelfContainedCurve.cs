using UnityEngine;

public class SelfContainedCurve : ICurveUser
{
    //You shouldn't have to concern yourself with those fields because they're set in SetEndPoints().
    public Curve curve { get; private set; }
    public Vector3 startPt { get; private set; }
    public Vector3 endPt { get; private set; }
    public Vector3 dir { get; private set; }
    
    //Dervies from the accompanied curve.
    public float radius { get { return curve.radius; } }
    public bool arcClockwise { get { return curve.arcClockwise; } }

    /// <summary>
    /// Creates an Empty Curve.
    /// </summary>
    public SelfContainedCurve()
    {
        curve = new Curve(this, DefineCurveUsing.Radius);
    }

    /// <summary>
    /// Exact Arc Curve creation.
    /// </summary>
    public SelfContainedCurve(Vector3 _startPt, Vector3 _endPt, Vector3 _arcCentre, float _radius, bool _arcClockwise)
    {
        curve = new Curve(this, DefineCurveUsing.Radius);
        DefineCurve(_startPt, _endPt, _arcCentre, _radius, _arcClockwise);
    }

    /// <summary>
    /// Approximate Arc Curve Creation. (Eyeballs the arc height)
    /// </summary>
    public SelfContainedCurve(Vector3 _startPt, Vector3 _endPt, float _arcHeight = 0f)
    {
        curve = new Curve(this, DefineCurveUsing.Radius);
        DefineCurve(_startPt, _endPt, _arcHeight);
    }

    /// <summary>
    /// Sets the local start and end points, and the normalized direction
    /// </summary>
    public void SetEndPoints(Vector3 _startPt, Vector3 _endPt)
    {
        startPt = _startPt;
        endPt = _endPt;
        dir = (endPt - startPt).normalized;
    }

    /// <summary>
    /// Define a Curve given whether the arc is deliberately clockwise or not, whether that be negative or positive in value.
    /// </summary>
    public void DefineCurve(Vector3 _startPt, Vector3 _endPt, Vector3 _arcCentre, float _radius, bool _arcClockwise)
    {
        SetEndPoints(_startPt, _endPt);

        curve.arcCentre = _arcCentre;
        curve.radius = _radius;
        curve.arcClockwise = _arcClockwise;
    }

    /// <summary>
    /// Define a Curve given how deep it arcs in the middle of the two endpoints given.
    /// </summary>
    public void DefineCurve(Vector3 _startPt, Vector3 _endPt, float _arcHeight)
    {
        SetEndPoints(_startPt, _endPt);

        curve.arcHeight = _arcHeight;
    }

    #region ICurve Interface
    public Vector3 GetCurveStart()
    {
        return startPt;
    }
    public Vector3 GetCurveEnd()
    {
        return endPt;
    }
    public Vector3 GetChordDirection()
    {
        return dir;
    }
    public string GetCurveName()
    {
        return "SelfContainedCurve";
    }
    #endregion
}
