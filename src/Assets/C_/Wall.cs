/*
 * Builds and maintains the geometry of a wall in a storey: its top caps, one mesh per wall side
 * with holes cut for openings, the rims lining each opening, and the bookkeeping for adding,
 * removing and deleting the wall and its openings. Points move between storey space and a
 * parametric space whose x is compared directly with opening distances along the wall, and local
 * space via InverseTransformPoint. Changes are queued rather than applied at once: NeedUpdate and
 * NeedUpdateFromWallVecs set flag bits and append the wall to static lists, and
 * ApplyOpeningOrderUpdate, ApplyGeometryUpdate and UpdateAllFromWallVecs later clear the bits and
 * do the work. RegenerateMesh rebuilds windows, empty openings and doors before CreateMesh, which
 * builds the side meshes and rims and then the top through CreateWallTopMesh and
 * CreateWallTopPolygons. Deleting a wall detaches it from undo, rooms, joints and sides before
 * destroying it and re-applying neighbours' locked lengths.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.Rendering;

public partial class Wall : BaseObject, Walkthrough2D.Sketch.Directable
{
    // finalHeight is relative to storey ceiling
    public List<List<Vector3>> CreateWallTopPolygons(float finalHeight, bool isFullHeight,
                                        bool wantCutDown, bool useCeilingHeight, bool alwaysBreakForOpenings, int whichSide = -1)
    {
        // The result holds one polygon per stretch of wall top between openings that break it. A
        // missing outline, or one with fewer than three points, gives an empty list.
        List<List<Vector3>> results = new List<List<Vector3>>();

        List<Vector3> outline = GetOutline(!useCeilingHeight, useCeilingHeight, whichSide);
        if (outline == null || outline.Count < 3)
        {
            return results;
        }

        // prevX is the parametric x where the current stretch begins. float.MinValue means the
        // first stretch has no left cut, so it keeps everything from the outline's start up to the
        // first opening that breaks the top.
        float prevX = float.MinValue;

        // The top heights at the two ends come from the joints' ceiling heights or from the wall's
        // own start and end heights. Stretch ends are linearly interpolated between these two
        // values.
        float startHeight;
        float endHeight;
        if (useCeilingHeight)
        {
            startHeight = startJoint.ceilingHeight;
            endHeight = endJoint.ceilingHeight;
        }
        else
        {
            startHeight = this.startHeight;
            endHeight = this.endHeight;
        }

        // prevHeight is the top height at prevX and heightNext the height at nextX. heightAfter
        // and heightAfterNext hold the interpolated heights at the current opening's start and
        // end.
        float prevHeight = startHeight;
        float heightNext = endHeight;
        float heightAfter = prevHeight;
        float heightAfterNext = heightNext;

        float stX;
        float nextX;

        // Opening distances are divided by this length to get a 0..1 fraction for Lerp; 5 is used
        // when neither joints nor a first side are present. Example: length 4, startDist 1 gives
        // 0.25, so heights 2.4 and 3.0 give heightAfter 2.55.
        float wallLength = 5f;
        if (startJoint != null && endJoint != null)
        {
            wallLength = wallVecs[0].ArcLength();
        }
        else if (firstSide != null)
        {
            wallLength = GetDistanceFromWorldPt(firstSide.end);
        }

        // The loop runs openings.Count + 1 times. The last pass has no opening and closes the
        // final stretch from the last break to the end of the outline.
        for (int i = 0; i <= openings.Count; ++i)
        {
            Opening nextOpening;
            if (i < openings.Count)
            {
                nextOpening = openings[i];
                // stX is reused for both ends of the opening, first as the start fraction and then
                // as the end fraction.
                stX = nextOpening.startDist / (wallLength);
                heightAfter = Mathf.Lerp(startHeight, endHeight, stX);
                stX = nextOpening.endDist / wallLength;
                heightAfterNext = Mathf.Lerp(startHeight, endHeight, stX);

                // If the opening lies entirely above or below the wall top
                // between this point and the next, don't create a hole here.
                // (Don't break the segment into two.)
                if (!alwaysBreakForOpenings && (Mathf.Max(heightAfter, heightAfterNext) <= nextOpening.bottom
                    || Mathf.Min(heightAfter, heightAfterNext) > nextOpening.top + eps))
                {
                    // Skipping leaves prevX and prevHeight unchanged, so the current stretch runs
                    // on past this opening and is closed at a later one.
                    continue;
                }
                // The stretch ends where the opening begins, at the wall height interpolated at
                // that point.
                nextX = nextOpening.startDist;
                heightNext = heightAfter;
            }
            else
            {
                // float.MaxValue puts no outline point beyond nextX, so no right-hand cut is made
                // and the last stretch keeps every vertex after prevX.
                nextX = float.MaxValue;
                nextOpening = null; // for compiler's satisfaction
                heightNext = endHeight;
            }

            List<Vector3> newList = new List<Vector3>();
            float prevStoreyX = 0;
            // The loop goes up to outline.Count inclusive so that the closing edge from the last
            // vertex back to vertex 0 is also tested for crossings. Vertex 0 is revisited through
            // the modulo but not added a second time, because of the vi < outline.Count check
            // below.
            for (int vi = 0; vi <= outline.Count && outline.Count > 0; ++vi)
            {
                int j = vi % outline.Count;
                Vector3 curPt = StoreySpaceToParametric(outline[j]);
                Vector3 storeyPt = curPt;
                // On the first vertex the previous x is set to the vertex's own x, so no crossing
                // is detected for an edge that does not exist.
                if (vi == 0)
                {
                    prevStoreyX = curPt.x;
                }
                // Each outline edge runs from prevStoreyX to curPt.x. Cut points are inserted
                // where it crosses prevX going right, nextX in either direction, and prevX going
                // left, and this order keeps the clipped polygon's points in sequence. Example:
                // with prevX 1, nextX 3 and an edge from x 0 to x 4, points at x 1 and x 3 are
                // added, and the vertex at 4 is dropped.
                if (curPt.x > prevX && prevStoreyX <= prevX)
                {
                    storeyPt.x = prevX;
                    // Cut points take the stretch's interpolated height rather than the outline's
                    // y at that x.
                    storeyPt.y = prevHeight;
                    newList.Add(ParametricToStoreySpace(storeyPt));
                }
                if ((curPt.x > nextX && prevStoreyX <= nextX) ||
                    (curPt.x < nextX && prevStoreyX >= nextX))
                {
                    storeyPt.x = nextX;
                    storeyPt.y = heightNext;
                    newList.Add(ParametricToStoreySpace(storeyPt));
                }
                if (curPt.x < prevX && prevStoreyX >= prevX)
                {
                    storeyPt.x = prevX;
                    storeyPt.y = prevHeight;
                    newList.Add(ParametricToStoreySpace(storeyPt));
                }
                // Original vertices are kept only when strictly inside the stretch (prevX, nextX).
                // Vertices exactly on a cut are represented by the inserted cut point.
                if (curPt.x > prevX && curPt.x < nextX)
                {
                    if (vi < outline.Count)
                    {
                        newList.Add(outline[j]);
                    }
                }
                prevStoreyX = curPt.x;
            }
            // The points are converted from storey space into the wall's local space before being
            // returned.
            for (int vi = 0; vi < newList.Count; ++vi)
            {
                Vector3 storeyPt = InverseTransformPoint(newList[vi]);
                // A cut-down wall flattens every point of the top to finalHeight.
                if (wantCutDown)
                {
                    storeyPt.y = finalHeight;
                }
                else if (isFullHeight && !wallVecs[0].isInterior && !wallVecs[1].isInterior)
                {
                    // Hack to get rid of checker holes?!
                    storeyPt.y = finalHeight - eps;
                }

                newList[vi] = storeyPt;
            }

            results.Add(newList);

            // After an opening that breaks the top, the next stretch starts at the opening's end,
            // at the height interpolated there.
            if (nextOpening != null)
            {
                prevX = nextOpening.endDist;
                prevHeight = heightAfterNext;
            }
        }
        return results;
    }

    public void CreateWallTopMesh(PolyMesh wallTopMesh, float finalHeight,
            bool isFullHeight, bool wantCutDown, bool useCeilingHeight, bool alwaysBreakForOpenings, int whichSide = -1)
    {
        // Each returned polygon becomes its own polygon in the mesh. No extra data is passed for
        // it.
        List<List<Vector3>> results = CreateWallTopPolygons(finalHeight, isFullHeight,
            wantCutDown, useCeilingHeight, alwaysBreakForOpenings, whichSide);
        for (int a = 0; a < results.Count; a++)
        {
            wallTopMesh.AddPolygon(results[a].ToArray(), null);
        }
    }

    public void CheckOpeningOrder()
    {
        // The transform is refreshed before sorting. CreateWallTopPolygons walks the openings in
        // list order, expecting each stretch to start after the previous one, so it depends on
        // this sort, which uses Opening's own comparison.
        UpdateTransform();
        openings.Sort();
    }

    public bool CreateMesh(ReadIFC readIFC, float maxHeight = float.MaxValue)
    {
        // One pass relinks each window and door back to its opening and finds the smallest start
        // and largest end over all openings. The side loop uses these to skip hole insertion on
        // sides that no opening can overlap.
        float firstOpeningStart = float.MaxValue;
        float lastOpeningEnd = float.MinValue;

        for (int i = 0; i < openings.Count; ++i)
        {
            Opening o = openings[i];
            if (o.window != null)
                o.window.opening = o;
            if (o.door != null)
                o.door.opening = o;
            if (o.startDist < firstOpeningStart)
            {
                firstOpeningStart = o.startDist;
            }
            if (o.endDist > lastOpeningEnd)
            {
                lastOpeningEnd = o.endDist;
            }
        }

        // Make sure there's no overlap with a different storey.

        Storey nextStorey = storey.nextAbove;
        // storeyDifference stays float.MaxValue when there is no storey above.
        float storeyDifference = float.MaxValue;
        // This local shadows the field this.reachesCeiling. It becomes true only when there is a
        // storey above, the field is set, and the wall has an exterior side.
        bool reachesCeiling = false;
        // Example: storey elevations 0 and 3.2 with a qualifying wall give an externalHeight of
        // 3.2; otherwise externalHeight equals internalHeight.
        externalHeight = internalHeight;
        if (nextStorey != null)
        {
            storeyDifference = nextStorey.GetElevation() - storey.GetElevation();
            // If it's higher than the ceiling on one side it should be full height everywhere?
            if (this.reachesCeiling && HasExteriorSide())
            {
                externalHeight = storeyDifference;
                reachesCeiling = true;
            }
        }

        // When the wall is taller than maxHeight it is cut down to that height. The side meshes
        // and opening rims are then skipped, and only the flat top is built and put on the cut
        // object. Example: externalHeight 2.7 with maxHeight 1.2 gives finalHeight 1.2 and
        // isCutDown true.
        bool isCutDown = false;
        float finalHeight = externalHeight;
        if (finalHeight > maxHeight)
        {
            finalHeight = maxHeight;
            isCutDown = true;
        }

        float outEnd;
        float outStart;
        int num;

        PolyMesh wallTopMesh = new PolyMesh();

        // outStart and outEnd collect the smallest and largest z, or radius for curved sides,
        // across all sides. Straight walls use them later as the two faces of each opening's rim.
        outStart = float.MaxValue;
        outEnd = float.MinValue;
        num = 1;
        bool isCurved = IsCurved();

        if (!isCutDown)
        {
            float storeyHeight = storey.GetCeilingHeight();
            WallSide nextSide = null;
            // We shouldn't use WallSideFunc because we need these variables for the Opening code below!
            while ((nextSide = ForEachWallSide(nextSide)) != null)
            {
                // Discarded sides get no mesh and add nothing to outStart and outEnd.
                if (!nextSide.discard)
                {
                    num = nextSide.NumSubdivs();
                    Vector3 localStart = StoreySpaceToParametric(nextSide.start);
                    Vector3 localEnd = StoreySpaceToParametric(nextSide.end);
                    // The side's base starts at floor level, y 0, unless the abutting room below
                    // moves it.
                    localStart.y = 0;
                    localEnd.y = 0;

                    // HACK: Adjust floorHeight to be that of the abutting room:
                    if (nextSide.room != null)
                    {
                        if (nextSide.room.IsFloorHidden())
                        {
                            localStart.y = localEnd.y = -ReadIFC.self.ceilingToFloor;
                        }
                        else
                        {
                            localStart.y = localEnd.y = nextSide.room.floorHeightOffset;
                        }
                    }

                    // ax is the unit direction along the side, passed to Subdivide for each cut.
                    Vector3 ax = localEnd - localStart;
                    ax.Normalize();
                    // Curved sides contribute their radius and straight sides of a straight wall
                    // contribute their z offset. Straight sides of a curved wall contribute
                    // nothing.
                    if (nextSide.IsCurved())
                    {
                        if (nextSide.radius < outStart)
                            outStart = nextSide.radius;
                        if (nextSide.radius > outEnd)
                            outEnd = nextSide.radius;
                    }
                    else if (!isCurved)
                    {
                        if (localStart.z < outStart)
                            outStart = localStart.z;
                        if (localStart.z > outEnd)
                            outEnd = localStart.z;
                    }

                    // When the wall reaches the ceiling, sides with no room or a non-interior room
                    // are raised to finalHeight. A room with a hidden ceiling then lifts both
                    // heights by ceilingToFloor when both are already at the ceiling within eps.
                    float startHeight = nextSide.startHeight;
                    float endHeight = nextSide.endHeight;
                    if (reachesCeiling)
                    {
                        if (nextSide.room == null || !nextSide.room.isInterior)
                        {
                            startHeight = endHeight = finalHeight;
                        }
                    }
                    if (nextSide.room != null)
                    {
                        if (nextSide.room.IsCeilingHidden() && startHeight >= storeyHeight - eps && endHeight >= storeyHeight - eps)
                        {
                            startHeight = endHeight = storeyHeight + ReadIFC.self.ceilingToFloor;
                        }
                    }

                    // The side outline is a quad in parametric space: bottom at start, top at
                    // start, top at end, bottom at end.
                    LinkedList<PolygonPt> exterior = new LinkedList<PolygonPt>();
                    LinkedListNode<PolygonPt> temp;
                    // At least for now, we're saying all walls go from the bottom to the top of the storey (no separate ceiling)
                    temp = PolygonPt.NewNode(localStart);
                    exterior.AddLast(temp);
                    Vector3 up = localStart;
                    up.y = startHeight;
                    temp = PolygonPt.NewNode(up);
                    exterior.AddLast(temp);
                    up = localEnd;
                    up.y = endHeight;
                    temp = PolygonPt.NewNode(up);
                    exterior.AddLast(temp);
                    temp = PolygonPt.NewNode(localEnd);
                    exterior.AddLast(temp);

                    List<LinkedList<PolygonPt>> exteriors = new List<LinkedList<PolygonPt>>();
                    exteriors.Add(exterior);

                    // Taking the min and max keeps the range correct when the side runs towards
                    // decreasing x.
                    float startX = Mathf.Min(localStart.x, localEnd.x);
                    float endX = Mathf.Max(localStart.x, localEnd.x);

                    Vector3 localDirection = (localEnd - localStart);
                    // Holes are cut only when the openings' overall span overlaps the side by more
                    // than eps. Example: openings spanning 1..2 on a side covering x 2..5 give 2 >
                    // 2 + eps as false, so no holes are inserted.
                    if (firstOpeningStart < endX - eps &&
                        lastOpeningEnd > startX + eps)
                    {
                        Utils.debugHoleIndex = 0;
                        // One four-point array is reused for every opening. Its bottom edge comes
                        // from GetEndPoints and its top is at opening.top, both shifted by the
                        // opening's height offset.
                        PolygonPt[] holePolygon = PolygonPt.CreateArray(4);
                        foreach (Opening opening in openings)
                        {
                            float heightOffset = opening.GetHeightOffset();
                            opening.GetEndPoints(out holePolygon[0].pt, out holePolygon[1].pt, nextSide, 0f, true);
                            holePolygon[0].y += heightOffset;
                            holePolygon[1].y += heightOffset;

                            holePolygon[2].pt = holePolygon[1].pt;
                            holePolygon[2].y = opening.top + heightOffset;

                            holePolygon[3].pt = holePolygon[0].pt;
                            holePolygon[3].y = opening.top + heightOffset;

                            // For a side running in decreasing x the hole's point order is
                            // reversed. All four entries are rewritten on the next pass, so the
                            // reversal does not carry over.
                            if (localDirection.x < 0)
                            {
                                Array.Reverse(holePolygon);
                            }
                            Utils.InsertHole(exteriors, holePolygon, true, false, true, eps);
                        }
                    }

                    // The side mesh gets normals and UVs from the wall's game object before it is
                    // subdivided.
                    PolyMesh part = new PolyMesh();
                    part.AddPolygons(exteriors);
                    part.GenerateNormals();
                    part.AddUVCoords(gameObject);

                    PolyMesh part2 = part;

                    // The mesh is cut NumSubdivs - 1 times at evenly spaced points between start
                    // and end. Example: 3 subdivisions give cuts at 1/3 and 2/3 of the side.
                    for (num = 1; num < nextSide.NumSubdivs(); ++num)
                        part2 = part2.Subdivide(Utils.Interp(localStart, localEnd, (float)num / nextSide.NumSubdivs()), ax);

                    // The mesh is moved back to storey space before the gap filling and before it
                    // is applied to the side object.
                    ParametricToStoreySpace(part2);
                    // Non-cap sides fill the gap above short walls at both ends, which can add
                    // polygons to wallTopMesh before the top is built.
                    if (!nextSide.isCap)
                    {
                        FillGapAboveShortWalls(part2, wallTopMesh, nextSide, WhichEnd.Start);
                        FillGapAboveShortWalls(part2, wallTopMesh, nextSide, WhichEnd.End);
                    }
                    part2.ApplyToObject(nextSide.gameObject);
                    CameraController.ApplyMaterialReference(nextSide.gameObject);
                }
            }
        }

        if (!isCutDown)
        {
            // The arc centre in local space is the origin of the radial rays used to snap curved
            // rim ends.
            Vector3 localCentre = InverseTransformPoint(arcCentre);

            foreach (Opening currentOpening in openings)
            {
                float openingStart = currentOpening.startDist;
                float openingEnd = currentOpening.endDist;
                // An opening whose bottom is at or above maxHeight lies wholly above the kept wall
                // and gets no rim.
                if (currentOpening.bottom >= maxHeight)
                    continue;

                float heightOffset = currentOpening.GetHeightOffset();
                float bottom = currentOpening.bottom + heightOffset;
                Vector3 start, end;
                List<Vector3> innerPolygon = new List<Vector3>();
                List<Vector3> outerPolygon = new List<Vector3>();
                // On a curved wall, the outer side's outline is walked forward into innerPolygon,
                // and the inner side's outline is walked backward into outerPolygon. In both walks
                // the first and last points are snapped onto the radial ray through the opening's
                // end point on that side.
                if (IsCurved())
                {
                    WallSide outerSide, innerSide;
                    GetSides(out outerSide, out innerSide, null, null, SideType.ForwardAndBackward);
                    if (outerSide != null && innerSide != null)
                    {
                        List<Vector3> outerOutline = outerSide.GetOutline(true, false, false, false);
                        List<Vector3> innerOutline = innerSide.GetOutline(true, false, false, false);
                        Vector3 outt = Vector3.zero;

                        currentOpening.GetEndPoints(out start, out end, outerSide, 0f, false);
                        // The walk starts at 1 so that index - 1 is always the previous vertex,
                        // which is used for the ray intersection.
                        for (int index = 1; index < outerOutline.Count; ++index)
                        {
                            Vector3 par = StoreySpaceToParametric(outerOutline[index]);
                            // The first vertex past startDist opens the list with the snapped
                            // start point; later vertices inside the opening are added as they
                            // are.
                            if (par.x + eps > currentOpening.startDist)
                            {
                                outt = InverseTransformPoint(outerOutline[index]);
                                if (innerPolygon.Count == 0)
                                {
                                    Vector3 ixS = InverseTransformPoint(outerOutline[index - 1]);
                                    if (Utils.IsectRaysXZ(out Vector3 ix, localCentre, (start - localCentre).normalized, ixS, (outt - ixS).normalized, eps))
                                    {
                                        start = ix;
                                    }
                                    start.y = bottom;
                                    innerPolygon.Add(start);
                                }
                            }
                            // The first vertex at or past endDist closes the list with the snapped
                            // end point and stops the walk.
                            if (par.x - eps >= currentOpening.endDist)
                            {
                                Vector3 ixS = InverseTransformPoint(outerOutline[index - 1]);
                                if (Utils.IsectRaysXZ(out Vector3 ix, localCentre, (end - localCentre).normalized, ixS, (outt - ixS).normalized, eps))
                                {
                                    end = ix;
                                }
                                end.y = bottom;
                                innerPolygon.Add(end);
                                break;
                            }
                            if (par.x + eps > currentOpening.startDist)
                            {
                                outt.y = bottom;
                                innerPolygon.Add(outt);
                            }
                        }

                        currentOpening.GetEndPoints(out start, out end, innerSide, 0f, false);
                        // The inner outline is walked from its second-to-last vertex down to 0, so
                        // index + 1 is the previous vertex.
                        for (int index = innerOutline.Count - 2; index >= 0; --index)
                        {
                            Vector3 par = StoreySpaceToParametric(innerOutline[index]);
                            if (par.x + eps > currentOpening.startDist)
                            {
                                outt = InverseTransformPoint(innerOutline[index]);
                                if (outerPolygon.Count == 0)
                                {
                                    Vector3 ixS = InverseTransformPoint(innerOutline[index + 1]);
                                    if (Utils.IsectRaysXZ(out Vector3 ix, localCentre, (start - localCentre).normalized, ixS, (outt - ixS).normalized, eps))
                                    {
                                        start = ix;
                                    }
                                    start.y = bottom;
                                    outerPolygon.Add(start);
                                }
                            }
                            if (par.x - eps >= currentOpening.endDist)
                            {
                                Vector3 ixS = InverseTransformPoint(innerOutline[index + 1]);
                                if (Utils.IsectRaysXZ(out Vector3 ix, localCentre, (end - localCentre).normalized, ixS, (outt - ixS).normalized, eps))
                                {
                                    end = ix;
                                }
                                end.y = bottom;
                                outerPolygon.Add(end);
                                break;
                            }
                            if (par.x + eps > currentOpening.startDist)
                            {
                                outt.y = bottom;
                                outerPolygon.Add(outt);
                            }
                        }
                    }
                }
                else
                {
                    // A straight wall's rim needs only the two ends of the opening, at the outer
                    // (outEnd) and inner (outStart) faces.
                    outerPolygon.Add(new Vector3(openingStart, bottom, outEnd));
                    outerPolygon.Add(new Vector3(openingEnd, bottom, outEnd));
                    innerPolygon.Add(new Vector3(openingStart, bottom, outStart));
                    innerPolygon.Add(new Vector3(openingEnd, bottom, outStart));
                }
                // A curved wall missing either side leaves both lists empty, and no rim is built.
                if (outerPolygon.Count > 0 && innerPolygon.Count > 0)
                {
                    PolyMesh openingMesh = new PolyMesh();
                    // The rim top is clamped to maxHeight before the height offset is added.
                    float highTop = Mathf.Min(currentOpening.top, maxHeight) + heightOffset;
                    // Two jamb quads are built, one at the opening's start and one at its end.
                    // Each runs from the outer to the inner bottom point and up to highTop, and
                    // the second lists its vertices in mirrored order.
                    Vector3[] oVs = new Vector3[4];
                    oVs[0] = outerPolygon[0];
                    oVs[1] = innerPolygon[0];
                    oVs[2] = innerPolygon[0];
                    oVs[2].y = highTop;
                    oVs[3] = outerPolygon[0];
                    oVs[3].y = highTop;
                    openingMesh.AddPolygon(oVs, null);

                    oVs[0] = outerPolygon[outerPolygon.Count - 1];
                    oVs[0].y = highTop;
                    oVs[1] = innerPolygon[innerPolygon.Count - 1];
                    oVs[1].y = highTop;
                    oVs[2] = innerPolygon[innerPolygon.Count - 1];
                    oVs[3] = outerPolygon[outerPolygon.Count - 1];
                    openingMesh.AddPolygon(oVs, null);

                    // The head is added only when the top is not clipped and there is no bay
                    // ceiling. It is the inner points forward followed by the outer points
                    // reversed, all raised to highTop.
                    if (currentOpening.top <= maxHeight && !currentOpening.HasBayCeiling)
                    {
                        oVs = new Vector3[outerPolygon.Count + innerPolygon.Count];
                        for (int i = 0; i < innerPolygon.Count; ++i)
                            oVs[i] = innerPolygon[i];
                        for (int i = 0; i < outerPolygon.Count; ++i)
                            oVs[innerPolygon.Count + i] = outerPolygon[outerPolygon.Count - 1 - i];
                        for (int i = 0; i < oVs.Length; ++i)
                            oVs[i].y = highTop;
                        openingMesh.AddPolygon(oVs, null);
                    }
                    // A sill is added only when the opening's bottom is above eps. It is the outer
                    // points forward followed by the inner points reversed, at the bottom height.
                    if (currentOpening.bottom > eps)
                    {
                        oVs = new Vector3[outerPolygon.Count + innerPolygon.Count];
                        for (int i = 0; i < outerPolygon.Count; ++i)
                            oVs[i] = outerPolygon[i];
                        for (int i = 0; i < innerPolygon.Count; ++i)
                            oVs[outerPolygon.Count + i] = innerPolygon[innerPolygon.Count - 1 - i];
                        openingMesh.AddPolygon(oVs, null);
                    }
                    // The rim mesh is moved into the opening's local space and applied to its wall
                    // rim object. An opening without an empty opening gets no rim object.
                    if (currentOpening.emptyOpening != null)
                    {
                        openingMesh.InverseLocalTransform(currentOpening.GetTransform());
                        GameObject destObj = currentOpening.emptyOpening.wallRim;
                        openingMesh.ApplyToObject(destObj);
                    }
                }
            }
        }
        // The top uses the local reachesCeiling as its full-height flag and isCutDown as its
        // cut-down flag. Heights come from the wall, not the ceiling, and openings do not always
        // break it.
        CreateWallTopMesh(wallTopMesh, finalHeight, reachesCeiling,
                isCutDown, false, false);
        GameObject targetObj = gameObject;
        if (isCutDown)
        {
            // A cut-down wall's top goes onto its cut object instead of the wall itself.
            targetObj = GetCutObj(targetObj);
        }
        wallTopMesh.ApplyToObject(targetObj);
        CameraController.ApplyMaterialReference(targetObj,
                null, ApplyType.NONE);

        // The result is true on every path that reaches this point.
        return true;
    }
    public static void DeleteWall(Wall wall, bool considerMergingNeighbours = true, bool updateUndo = false)
    {
        if (!IsValid(wall))
        {
            return; // Whoopsie daisy (caused by bad UI behaviour).
        }
        // For undo there are three cases. A wall not yet in undo has its deletion recorded; one
        // created in this action is dropped from newWalls; otherwise the existing undo node is
        // located.
        if (updateUndo || UndoAction.isOpen)
        {
            if (!wall.HasBit(BaseFlags.AddedToUndo))
            {
                UndoAction.Log("DeleteWall: " + wall.description);
                UndoAction.Add(UndoType.DeleteWall, wall.gameObject, (short)BaseFlags.BeingCreated);
            }
            else if (UndoAction.newWalls.Contains(wall))
            {
                UndoAction.Log("DeleteWall, remove from newWalls list: " + wall.description);
                UndoAction.newWalls.Remove(wall);
            }
            else
            {
                UndoAction.Log("DeleteWall: Wall was already in undo: " + wall.description);
                UndoAction.FindCurrentNode(wall.gameObject, (short)BaseFlags.BeingCreated);
            }
        }
        if(updateUndo)
        {
            // Unlocking both lengths is done only for deletions that update undo.
            wall.wallVecs[0].UnlockLength();
            wall.wallVecs[1].UnlockLength();
        }
        // Test if the wall was part of a bay (so we can make sure that room is updated):
        ArchRoom oldRoom = null;
        // The room on a non-interior side is taken, preferring side 0. If it has a parent room,
        // that parent is asked to update its geometry.
        if (!wall.wallVecs[0].isInterior && wall.wallVecs[0].room != null)
            oldRoom = wall.wallVecs[0].room;
        else if (!wall.wallVecs[1].isInterior)
            oldRoom = wall.wallVecs[1].room;
        if (oldRoom != null && oldRoom.parentRoom != null)
            oldRoom.parentRoom.RequestGeometryUpdate(true);

        MainSystem.inBayObjects.OnWallDeleted(wall); // Let objects inside adjust their polygon if it is a bay window (BEFORE announcing deleted to CameraController etc)
        CameraController.self.InformRemovedWall(wall);
        SceneTrackers.DestroyWall(wall);

        if (wall.gameObject == CameraController.self.selectedObj)
        {
            CameraController.self.Select(null);
        }

        // The neighbours at each end are captured before the wall leaves its joints. nextInJoint
        // pointing back to itself means nothing else meets at that joint.
        WallVec prevWallVec = wall.wallVecs[0].nextInJoint;
        if (prevWallVec == wall.wallVecs[0])
            prevWallVec = null;  // We're not joined on the start
        WallVec nextWallVec = wall.wallVecs[1].nextInJoint;
        if (nextWallVec == wall.wallVecs[1])
            nextWallVec = null;  // We're not joined on the end

        // Detach from room
        wall.ClearRegions();

        // Delete openings and their objects
        int count;
        // Openings are deleted from the last one, and each Delete removes its entry from the list.
        // If the count does not drop, the loop stops with an error instead of spinning forever.
        while ((count = wall.openings.Count) > 0)
        {
            wall.openings[wall.openings.Count - 1].Delete(false); // Calls Wall.RemoveOpening() -> deletes from list.
            if (wall.openings.Count >= count)
            {
                Utils.LogError("Wall.DeleteWall(): Failed to delete an opening");
                break;
            }
        }

        // Delete skirting and cornice
        for (int i = 0; i < 2; ++i)
        {
            WallVec wallVec = wall.wallVecs[i];
            wallVec.skirting.DeleteSkirtingObjects();
            wallVec.cornice.DeleteSkirtingObjects();

            // Remove from ring
            if (wallVec.room != null)
            {
                wallVec.room.RequestDeletionTest();

                // If the room's ring starts at this wall vec, the start moves forward. It can move
                // twice past this wall's own vecs, and if it still lands on this wall the room's
                // first wall vec becomes null.
                if (wallVec.room.firstWallVec == wallVec)
                {
                    wallVec.room.firstWallVec = wallVec.nextInRoom;
                    if (wallVec.room.firstWallVec != null &&
                            wallVec.room.firstWallVec.wall == wall)
                    {
                        wallVec.room.firstWallVec = wallVec.room.firstWallVec.nextInRoom;
                        if (wallVec.room.firstWallVec != null &&
                                wallVec.room.firstWallVec.wall == wall)
                            wallVec.room.firstWallVec = null;
                    }
                }
            }

            wallVec.RemoveFromJoint(); // Removes from ring too (and from the global list at the end)
        }

        // Get rid of room sides and anything inside
        while (wall.firstSide != null)
        {
            // Objects attached to the side are removed through the camera controller before the
            // side is deleted. The loop ends only once DeleteWallSide has unlinked each side from
            // firstSide.
            WallSide wallSide = wall.firstSide;
            for (int i = wallSide.transform.childCount - 1; i >= 0; --i)
            {
                ObjectInfo info = wallSide.transform.GetChild(i).GetComponent<ObjectInfo>();
                if (info != null)
                {
                    CameraController.self.RemoveObject(info.gameObject);
                }
            }
            if (wallSide.room != null)
            {
                wallSide.room.RequestDeletionTest();
            }
            WallSide.DeleteWallSide(wallSide);
        }

        // The wall is removed from its list, detached from its parent, flagged as being deleted
        // and then destroyed.
        wall.RemoveFromList();
        wall.transform.SetParent(null, false);
        wall.isBeingDeleted = true;
        Utils.DestroyObject(wall.gameObject);

        // Critical update: update lengths when ends are broken off
        if (!UndoAction.isUndoing)
        {
            // A neighbour that is now alone at its joint has its locked length re-applied. This is
            // done on its own vec from the start end, or else on its opposite vec from the end.
            if (prevWallVec != null && prevWallVec.nextInJoint == prevWallVec)
            {
                if (prevWallVec.IsLocked())
                {
                    prevWallVec.SetSideLength(prevWallVec.GetLockedLength(), WhichEnd.Start,
                            Wall.SetLengthType.FROM_WALL);
                }
                else if (prevWallVec.otherWay.IsLocked())
                {
                    prevWallVec.otherWay.SetSideLength(prevWallVec.otherWay.GetLockedLength(), WhichEnd.End,
                            Wall.SetLengthType.FROM_WALL);
                }
            }
            if (nextWallVec != null && nextWallVec.nextInJoint == nextWallVec)
            {
                if (nextWallVec.IsLocked())
                {
                    nextWallVec.SetSideLength(nextWallVec.GetLockedLength(), WhichEnd.Start,
                            Wall.SetLengthType.FROM_WALL);
                }
                else if (nextWallVec.otherWay.IsLocked())
                {
                    nextWallVec.otherWay.SetSideLength(nextWallVec.otherWay.GetLockedLength(), WhichEnd.End,
                            Wall.SetLengthType.FROM_WALL);
                }
            }

            // Try to merge neighbouring rooms
            if (considerMergingNeighbours && !UndoAction.isUndoing)
            {
                // For each neighbour that existed, the wall vec before it in its room is asked to
                // consider merging rooms or fixing locks.
                WallVec[] wallVecs = { prevWallVec, nextWallVec };
                for (int i = 0; i < 2; ++i) // for prev and next:
                {
                    WallVec wallVec = wallVecs[i];

                    if (wallVec != null)
                    {
                        wallVec.prevInRoom.ConsiderMergingOrFixLocks(true, false);
                    }
                }
            }
        }
    }

    public bool SetActive(bool isActive)
    {
        // The previous active state is returned so the caller can restore it. Every side object is
        // switched together with the wall.
        bool oldState = gameObject.activeSelf;

        gameObject.SetActive(isActive);
        WallSide nextSide = null;
        while ((nextSide = ForEachWallSide(nextSide)) != null)
            nextSide.gameObject.SetActive(isActive);
        return oldState;
    }

    public void AddOpening(Opening opening)
    {
        // A duplicate opening is not added twice, and accessible rooms are recomputed only on a
        // real add. Parenting, reparenting and the update request happen on every call.
        if (!openings.Contains(opening))
        {
            openings.Add(opening);
            ArchRoom.RequestAccessibleRooms();
        }
        opening.SetWallParent(this);

        Transform archHolder = storey.architraveHolder;
        // The architrave, sill and apron objects for both faces are moved under the storey's
        // architrave holder, keeping their local transforms.
        if (opening.archObj != null)
        {
            for (int i = 0; i < 2; ++i)
            {
                if (opening.archObj[i] != null)
                {
                    opening.archObj[i].transform.SetParent(archHolder, false);
                }
                if (opening.sillObj[i] != null)
                {
                    opening.sillObj[i].transform.SetParent(archHolder, false);
                }
                if (opening.apronObj[i] != null)
                {
                    opening.apronObj[i].transform.SetParent(archHolder, false);
                }
            }
        }

        CameraController.self.InformNewOpening(opening);
        NeedUpdate();
    }

    public void RemoveOpening(int index)
    {
        // Out-of-range indices are ignored, including -1 from IndexOf when the opening is not on
        // this wall.
        if (index >= 0 && index < openings.Count)
        {
            openings.RemoveAt(index);
            NeedUpdate();
            ArchRoom.RequestAccessibleRooms();
        }
    }


    public void RemoveOpening(Opening opening)
    {
        RemoveOpening(openings.IndexOf(opening));
    }

    public bool HasSkirtingBoard(int whichSide, bool isCornice)
    {
        // whichSide indexes wallVecs, so only 0 and 1 are valid.
        WallVec wallVec = wallVecs[whichSide];

        // Only sides facing an interior room can have a skirting or cornice.
        if (wallVec.room == null || !wallVec.room.isInterior) return false;

        Skirting skirting = null;
        if (isCornice)
        {
            // A cornice needs the wall to reach the ceiling.
            if (!reachesCeiling)
            {
                return false;
            }
            else if (wallVec.wallSide != null)
            {
                skirting = wallVec.wallSide.cornice;
            }
        }
        else
        {
            if (wallVec.wallSide != null)
            {
                skirting = wallVec.wallSide.skirting;
            }
        }

        // A side with no profile has no board. A board taller than the wall's internal height is
        // also rejected; for example, a profile 0.1 high on a wall 0.05 high gives false.
        Vector2[] profile = Skirting.GetProfile(skirting);
        if (profile == null)
            return false;
        float profileHeight = Utils.GetProfileHeight(profile);
        if (internalHeight < profileHeight)
            return false;
        return true;
    }
    public void RegenerateMesh()
    {
        // Windows, empty openings and doors are created before the mesh, since CreateMesh links
        // their openings and applies rims to their objects. Skirting and cornice for both sides,
        // and the cut geometry, are then requested.
        CreateWindowsAndEmptyOpenings();
        CreateDoors();
        CreateMesh(ReadIFC.self);
        wallVecs[0].NeedSkirting(false);
        wallVecs[0].NeedSkirting(true);
        wallVecs[1].NeedSkirting(false);
        wallVecs[1].NeedSkirting(true);
        NeedCutGeometry();
    }


    public void CreateWindowsAndEmptyOpenings()
    {
        // Create Windows/EmptyOpenings
        for (int i = transform.childCount - 1; i >= 0; --i)
        {
            Transform child = transform.GetChild(i);
            EmptyOpening emptyOpening = child.GetComponent<EmptyOpening>();
            if (emptyOpening != null)
            {
                Window window = child.GetComponent<Window>();
                if (window != null)
                {
                    window.Create();
                }
                else
                {
                    emptyOpening.UpdateTransform();
                }
            }
        }
    }

    public void CreateDoors()
    {
        // Only children that have both an EmptyOpening and a Door are created here.
        for (int i = transform.childCount - 1; i >= 0; --i)
        {
            Transform child = transform.GetChild(i);
            EmptyOpening emptyOpening = child.GetComponent<EmptyOpening>();
            if (emptyOpening != null)
            {
                Door door = child.GetComponent<Door>();
                if (door != null)
                {
                    door.Create();
                }
            }
        }
    }

    public void NeedUpdateFromWallVecs()
    {
        // The NeedWallSides bit stops the wall from being queued twice. It is set before the
        // recursion below, so chains of pinched neighbours end.
        if (!HasBit(WallFlags.NeedWallSides))
        {
            SetBit(WallFlags.NeedWallSides);
            toUpdateSidesFromWallVecs.Add(this);
            MainSystem.inBayObjects.OnWallUpdated(this); // Update any bay window objects in the wall with the newly updated start and end points
            for (int side = 0; side < 2; ++side)
            {
                ArchRoom room = wallVecs[side].room;
                // Interior rooms whose ceiling is not horizontal are flagged to fix the heights of
                // ceiling objects.
                if (room != null && room.isInterior && !room.HasBit(RoomFlags.IsCeilingHorizontal))
                {
                    room.SetBit(RoomFlags.FixCeilingObjectHeights);
                }
                // A pinched side also queues the walls before and after it in the room, unless
                // they are this wall or are themselves pinched.
                if (wallVecs[side].HasBit(WallVecFlags.PinchedSide))
                {
                    WallVec wv;
                    wv = wallVecs[side].prevInRoom;
                    if (wv.wall != this && !wv.HasBit(WallVecFlags.PinchedSide))
                    {
                        wv.wall.NeedUpdateFromWallVecs();
                    }
                    wv = wallVecs[side].nextInRoom;
                    if (wv.wall != this && !wv.HasBit(WallVecFlags.PinchedSide))
                    {
                        wv.wall.NeedUpdateFromWallVecs();
                    }
                }
            }
        }
    }

    public void NeedNeighbouringWallSidesUpdate()
    {
        // The four calls cover both ends of both wall vecs, on top of this wall's own queued
        // update.
        NeedUpdateFromWallVecs();

        wallVecs[0].NeedNeighbouringWallSideUpdate(WhichEnd.Start);

        wallVecs[0].NeedNeighbouringWallSideUpdate(WhichEnd.End);

        wallVecs[1].NeedNeighbouringWallSideUpdate(WhichEnd.Start);

        wallVecs[1].NeedNeighbouringWallSideUpdate(WhichEnd.End);
    }

    /** Walls waiting for each kind of update, applied together by the static Update* functions. */
    public static List<Wall> toUpdateSidesFromWallVecs = new List<Wall>(),
                             toUpdateOpeningOrder = new List<Wall>(),
                             toUpdateMeshes = new List<Wall>(),
                             toUpdateCutMeshes = new List<Wall>(),
                             toUpdateObjects = new List<Wall>();

    /** Int option values of SetLength (WallVec.SetSideLength): FROM_WALL lengths come from the wall's own dimension. */
    public static class SetLengthType
    {
        /// <summary>
        /// Options passed to SetSideLength when a neighbour's locked length is re-applied after a
        /// deletion.
        /// </summary>
        public const int FROM_WALL = WallVec.DefaultSetLengthOptions | WallVec.MoveNeighbourWallIfSafe;
    }

    public static void UpdateAllFromWallVecs(bool updateWallThickness = true)
    {
        // Joints, connections, interior and exterior sides and, optionally, automatic thicknesses
        // are updated before any wall sides are rebuilt.
        WallJoint.UpdateAll();
        WallVec.CheckChangedConnections();
        WallVec.UpdateAllInteriorExterior();

        if (updateWallThickness)
        {
            WallVec.UpdateAutoThicknesses();
        }

        if (toUpdateSidesFromWallVecs.Count > 0)
        {
            try
            {
                Utils.LogUpdateOverview("Update WallSides for " + toUpdateSidesFromWallVecs.Count + " Walls");
                // First clear any bits in case others refer to these; we let PinchedSide be cleared automatically
                // by UpdateWallSidesFromWallVecs_Part1.
                for (int i = 0; i < toUpdateSidesFromWallVecs.Count; ++i)
                {
                    // Entries are checked with IsValid on every pass, since a queued wall may have
                    // been destroyed since it was added.
                    if (IsValid(toUpdateSidesFromWallVecs[i]))
                    {
                        Wall wall = toUpdateSidesFromWallVecs[i];
                        wall.wallVecs[0].ClearBit(WallVecFlags.PinchedSide);
                        wall.wallVecs[1].ClearBit(WallVecFlags.PinchedSide);
                    }
                }
                // Then calculate everything:
                WallSide[][] newWallSides = new WallSide[toUpdateSidesFromWallVecs.Count][];
                // Every wall's Part1 runs before any wall's Part2, with Part1's results held in
                // newWallSides at the same index.
                for (int i = 0; i < toUpdateSidesFromWallVecs.Count; ++i)
                {
                    if (IsValid(toUpdateSidesFromWallVecs[i]))
                    {
                        toUpdateSidesFromWallVecs[i].UpdateWallSidesFromWallVecs_Part1(ref newWallSides[i]);
                    }
                }
                // Then continue with Part2
                for (int i = 0; i < toUpdateSidesFromWallVecs.Count; ++i)
                {
                    if (IsValid(toUpdateSidesFromWallVecs[i]))
                    {
                        toUpdateSidesFromWallVecs[i].UpdateWallSidesFromWallVecs_Part2(newWallSides[i]);
                    }
                }
                needUpdateCurvesFromWallVecs = false;
                newWallSides = null;

                if (updateWallThickness)
                {
                    // Locked spans are refreshed after the sides are rebuilt, and only when
                    // thicknesses were updated.
                    for (int i = 0; i < toUpdateSidesFromWallVecs.Count; ++i)
                    {
                        if (IsValid(toUpdateSidesFromWallVecs[i]))
                        {
                            Wall wall = toUpdateSidesFromWallVecs[i];
                            wall.wallVecs[0].UpdateLockedSpan();
                            wall.wallVecs[1].UpdateLockedSpan();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception is logged, and the queue is still cleared below.
                Utils.LogError("Wall.UpdateAllFromWallVecs: " + e);
            }
            toUpdateSidesFromWallVecs.Clear();
        }

    }

    public void NeedUpdate()
    {
        // If the opening-order bit is already set, nothing happens, not even mesh queueing.
        // Otherwise lock tests, opening order and an object update are requested, and the mesh is
        // queued unless already pending.
        if (!HasBit(WallFlags.NeedOpeningOrder))
        {
            wallVecs[0].NeedLockTest();
            wallVecs[1].NeedLockTest();
            SetBit(WallFlags.NeedOpeningOrder);
            toUpdateOpeningOrder.Add(this);
            RequestObjectUpdate();

            if (!HasBit(WallFlags.NeedMesh))
            {
                SetBit(WallFlags.NeedMesh);
                toUpdateMeshes.Add(this);
            }
        }
    }

    private void ApplyOpeningOrderUpdate()
    {
        // The bit is cleared before the work, so a NeedUpdate made during the sort queues the wall
        // again.
        if (HasBit(WallFlags.NeedOpeningOrder))
        {
            ClearBit(WallFlags.NeedOpeningOrder);
            CheckOpeningOrder();
        }
    }

    private void ApplyGeometryUpdate()
    {
        // After the mesh is rebuilt, the wall is handed to the sketch's list of updated walls.
        if (HasBit(WallFlags.NeedMesh))
        {
            ClearBit(WallFlags.NeedMesh);
            RegenerateMesh();
            CameraController.self.sketch.AddUpdatedWalls(this);
        }
    }
}
