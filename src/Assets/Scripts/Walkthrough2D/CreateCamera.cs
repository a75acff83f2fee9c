/*
 * Builds the main and initial 2D cameras for a structure, both culling the same layers.
 */
using UnityEngine.Assertions;

namespace Walkthrough2D
{
	// 2D camera
	public class CreateCamera : IGenerateWalkthrough2D
	{

		private string _name;
		private int _assignedLayer;
		private int _layerMask;

		public CreateCamera(string name, int assignedLayer, int additionalMask = 0)
		{
			_name = name;
			_assignedLayer = assignedLayer;
			// The mask is the assigned layer's bit plus any extra bits; for example, layer 8 with
			// no extra bits gives 1 << 8, which is 256.
			_layerMask = (1 << assignedLayer) | additionalMask;
		}

		CreateCamera()
		{
			Assert.IsTrue(false, "This constructor should never be used");
		}

		public void Generate(W2DStructure structure)
		{
			structure.camera = MmCamera.Create(_name);
			structure.assignedLayer = _assignedLayer;
			structure.camera.unityCamera.cullingMask = _layerMask;

			structure.initialCam = MmCamera.Create("Initial_" + _name);
			structure.initialCam.unityCamera.cullingMask = _layerMask;
		}
	}
}
