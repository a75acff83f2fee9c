/*
 * On each update, checks the sketch's opening-creation finished flag; when it is set, restores the
 * controller's original systems and clears the flag so the restore runs once per completion.
 */
namespace Walkthrough2D.Sketch
{
    public class ReleaseCreateOpeningRunners : IUpdateWalkthrough2D
    {
        private SketchStructure _sketchStructure;
        public void Update(W2DStructure structure)
        {
            _sketchStructure = structure as SketchStructure;
            if (_sketchStructure.createOpeningFinishedFlag) {
                (_sketchStructure.controller as SketchController).SetOriginalSystems();
                _sketchStructure.createOpeningFinishedFlag = false;
            }
        }
    }
}
