/*
 * Fakes the start of a click at the current mouse position, flagged as not over UI, so the
 * generation begins as if the user had just clicked.
 */
using UnityEngine;

namespace Walkthrough2D.Sketch{
    public class ForceStartInputState : IGenerateWalkthrough2D
    {
        private SketchStructure _sketchStructure;
        public void Generate(W2DStructure structure)
        {
            _sketchStructure = structure as SketchStructure;
            InputState inputState = _sketchStructure.input;
            inputState.clickStart = true;
            inputState.wasClickStartOverUI = false;
            inputState.clickStartScreenPosition = Input.mousePosition;
        }
    }
}
