/*
 * Last generator step of area mode: removes each room label's touchable collider, then resolves
 * all updated meshes.
 */
using UnityEngine;

namespace Walkthrough2D.AreaModule
{
    public class PostInitialize : IGenerateWalkthrough2D
    {
        public void Generate(W2DStructure structure)
        {
            foreach(var roomLabel in structure.roomLabels)
            {
                roomLabel.placement.RemoveTouchableCollider();
            }
            SelectionResolver.ResolveAllUpdatedMesh();
        }
    }
}
