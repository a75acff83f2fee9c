/*
 * Wraps one stair in an entity whose procedural view is driven by a builder. The public Create
 * overloads choose an UpStairsBuilder for a stair drawn as solid, or a DownStairsBuilder for a
 * floor hole the stair descends through. Both go through the private Create, which makes the base
 * entity, adds this component and a ProceduralView, and attaches an IsSourceModified checker.
 * SetupBuilderFields registers the builder as the view's creator, destroyer and refresher and
 * gives the core the builder's createdView. The checker's sourceGo is then set to the object
 * watched for changes.
 */
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

namespace Walkthrough2D
{
    public sealed class Stairs2D : BaseComponent
    {
        public Stairs stairs3D { get; private set; }
        public ProceduralView view { get; private set; }
        public bool isSolid { get; private set; }

        public Dictionary<string, VectorLine> lines { get; private set; }
        public MeshCollider meshCollider
        {
            get
            {
                // Only the up-stairs builder supplies a collider, so a hole entity returns null.
                if (this.upStairs == null) { return null; }
                return this.upStairs.collider;
            }
        }

        public UpStairsBuilder upStairs { get; private set; }
        public DownStairsBuilder downStairs { get; private set; }

        public GameObject source
        {
            get { return this.isModified.sourceGo; }
        }
        
        private IsSourceModified isModified;
        public Mesh cachedMesh;

        internal static Stairs2D Create(Stairs stair, Transform parent, MmCamera zoomingCamera)
        {
            if (stair == null) { return null; }
            var entity = Stairs2D.Create(stair);
            
            var builder = entity.upStairs = new UpStairsBuilder(stair, parent, zoomingCamera);
            entity.isSolid = true;
            entity.SetupBuilderFields(builder);
            entity.lines = builder.lines;
            // Up stairs watch the stair's root object, while hole entities below watch the room
            // that holds the hole.
            entity.isModified.sourceGo = stair.GetRootObject();

            return entity;
        }

        internal static Stairs2D Create(DownStairHoles stairHoles, Transform parent, MmCamera zoomingCamera)
        {
            var stair = stairHoles.stairs;
            var entity = Stairs2D.Create(stair);
            
            var builder = entity.downStairs = new DownStairsBuilder(parent, stairHoles, zoomingCamera);
            entity.isSolid = false;

            entity.SetupBuilderFields(builder);
            entity.lines = builder.vectorLines;
            entity.isModified.sourceGo = stairHoles.archRoom.gameObject;

            return entity;
        }

        private void SetupBuilderFields<T>(T builder) where T : ViewCreator, ViewDestroyer, ViewRefresher
        {
            // setup view
            this.view.SetCreator(builder)
                     .SetDestroyer(builder)
                     .SetRefresher(builder);

            this.view.entity.core.SetCore(builder.createdView);
        }

        public void SetupDirtyChecker(HashSet<GameObject> modifiedObjects)
        {
            // The caller's set is stored by reference, so later additions to it are seen by the
            // checker.
            this.isModified.modifiedSet = modifiedObjects;
        }

        private static Stairs2D Create(Stairs source)
        {
            var baseEntity = BaseEntity.Create();
            var entity = baseEntity.AddComponent<Stairs2D>();

            entity.stairs3D = source;
            entity.view = baseEntity.AddComponent<ProceduralView>();
            entity.isModified = new IsSourceModified();

            entity.view.SetNeedsModifyChecker(entity.isModified);

            return entity;
        }
    }
}
