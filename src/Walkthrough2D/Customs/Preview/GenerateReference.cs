namespace Walkthrough2D.Preview
{
    /// <summary>
    /// Creates one W2DStructure per storey of the building (walls, rooms and openings referenced, holders made)
    /// under the preview holder, and the StoreyReference that moves it in the layout.
    /// </summary>
    public class GenerateReference : IGenerateWalkthrough2D
    {
        private readonly GetSurfaceReferences surfaceReferences = new GetSurfaceReferences();
        private readonly GetOpeningReferences openingReferences = new GetOpeningReferences();
        private readonly SetupGlobalHolderChildren holderChildren = new SetupGlobalHolderChildren(true);

        public void Generate(W2DStructure structure)
        {
            PreviewStructure preview = structure as PreviewStructure;

            preview.storeyStructures.Clear();
            preview.storeyStructureMap.Clear();
            preview.storeys.Clear();

            // top-down: SetupPreviewLayout reverses the list so that the lowest storey comes first
            for (Storey storey = Storey.highest; storey != null; storey = storey.nextBelow)
            {
                W2DStructure storeyStructure = CreateStoreyStructure(preview, storey);
                preview.storeyStructures.Add(storeyStructure);
                preview.storeyStructureMap[storey] = storeyStructure;
                preview.storeys.Add(storeyStructure.storey);
            }

            preview.storeyCount = preview.storeyStructures.Count;
            preview.areasInStoreys = AreaModule.AreasInStoreys.FindFrom(preview.storeyStructures);
        }

        private W2DStructure CreateStoreyStructure(PreviewStructure preview, Storey storey)
        {
            var storeyStructure = new W2DStructure();
            storeyStructure.controller = preview.controller;
            storeyStructure.target = storey.transform;
            storeyStructure.targetStorey = storey;
            storeyStructure.camera = preview.camera;
            storeyStructure.initialCam = preview.initialCam;
            storeyStructure.assignedLayer = preview.assignedLayer;
            storeyStructure.scaleFactor = preview.scaleFactor;
            storeyStructure.isActive = true;

            surfaceReferences.Generate(storeyStructure);
            openingReferences.Generate(storeyStructure);
            new CreateHolders("Storey-Holder-" + storey.name, true, true).Generate(storeyStructure);
            holderChildren.Generate(storeyStructure);

            // the storey holder belongs to the preview; the shared cameras stay with the preview holder
            storeyStructure.globalHolder.transform.SetParent(preview.globalHolder.transform, true);
            preview.camera.GetTransform().SetParent(preview.globalHolder.transform, true);
            preview.initialCam.GetTransform().SetParent(preview.globalHolder.transform, true);

            storeyStructure.storey = StoreyReference.Create(storey, storeyStructure.globalHolder);
            return storeyStructure;
        }
    }
}
