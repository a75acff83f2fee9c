using UnityEngine;

namespace Walkthrough2D.Sketch
{
    /// <summary>
    /// Creates an orphan opening from the given path.
    /// </summary>
    public class CreateOpeningObject : IGenerateWalkthrough2D
    {

        private string _path;
        public CreateOpeningObject(string path) {
            this._path = path;
        }

        public void Generate(W2DStructure structure) {
            var handler = CameraController.self.openingHandler;
            if(handler.HasCreatedOpening) {
                return; //kill process to not occur conflict
            }
            handler.CreateOrphanOpening(_path);
        }
    }
}
