/*
 * Wraps an ObjectInfo as a selectable 2D sketch entity. The private Create makes a base entity,
 * adds Object2D and a ProceduralView, and hands the view a new IsSourceModified checker. The
 * public Create then gives the view an Object2DBuilder and points the checker at the source game
 * object. SetupDirtyChecker supplies the set of modified objects that the checker reads.
 * AttachSelectable uses the builder's output to choose touch, highlight and bounds helpers,
 * registers delete, select and move behaviours, and adds the selectable to the structure.
 */
namespace Walkthrough2D
{
    using UnityEngine;

    using System.Collections.Generic;
    using Vectrosity;
    using Walkthrough2D.Sketch;
    
    public sealed class Object2D : BaseComponent
    {
        public ObjectInfo objectInfo { get; private set; }

        public ProceduralView view { get; private set; }

        public bool isSolid { get; private set; }

        public Dictionary<string, VectorLine> lines { get; private set;}

        public Object2DBuilder viewBuilder { get; private set; }

        IsSourceModified isModified;

        internal static Object2D Create(ObjectInfo objInfo, Transform parent, MmCamera zoomingCamera)
        {
            // A null source yields null, not an entity, so callers must check the result.
            if (objInfo == null)return null;
            var entity = Create(objInfo);
            var builder = new Object2DBuilder(objInfo, parent, zoomingCamera);
            // Every entity made through this overload is marked solid.
            entity.isSolid = true;

            entity.view.SetupBuilderFields(builder);
            entity.viewBuilder = builder;
            entity.lines = builder.lines;
            // Sets the game object the dirty checker watches; the checker was already handed to
            // the view in the private Create.
            entity.isModified.sourceGo = objInfo.gameObject;

            return entity;
        }

        static Object2D Create(ObjectInfo source)
        {
            var baseEntity = BaseEntity.Create();

            var entity = baseEntity.AddComponent<Object2D>();
            entity.objectInfo = source;
            entity.view = baseEntity.AddComponent<ProceduralView>();

            // The same checker is kept on the entity so SetupDirtyChecker and the public Create
            // can fill it in later.
            var isModified = entity.isModified = new IsSourceModified();
            entity.view.SetNeedsModifyChecker(isModified);

            return entity;
        }

        public void SetupDirtyChecker(HashSet<GameObject> modifiedObjects)
        {
            isModified.modifiedSet = modifiedObjects;
        }

       public void AttachSelectable(W2DStructure structure)
        {
            var highlightGo = viewBuilder.createdView;

            IHighlight highlight =  Selectable.defaultHighlight;
            ITouchable touch = Selectable.defaultTouch;
            ScreenBoundable boundary = null;
            
            var sketchCamera = structure.mainCamera;

            // SVG-based objects are hit-tested, highlighted and bounded through the collider and
            // SpriteRenderer found under the built view; otherwise the builder's vector lines
            // serve all three roles.
            if(viewBuilder.svg!=null)
            {
                var col = highlightGo.GetComponentInChildren<Collider>();
                var spriteRenderer = highlightGo.GetComponentInChildren<SpriteRenderer>();
                touch = new TouchCollider(sketchCamera, col);
                highlight = new HighlightObject2D(spriteRenderer);
                
                boundary = new SpriteRenderBounds(spriteRenderer, sketchCamera);
                
            }
            else{
                var vectorLines = viewBuilder.lines;

                touch = new TouchLineDictionary(vectorLines);
                highlight = new HighlightVectorLines(vectorLines);
                boundary = new VectorLineBounds(vectorLines, sketchCamera);
               
            }
            
            var select = entity.AddSelectable(touch, highlight);
            var deleteAccordion = new ObjectAccordionInfo("Delete", SelectionGroupType.SKETCHOBJECT);
            entity.AddSelectable((IAccordionInfo)deleteAccordion);
            
            entity.AddSelectable(boundary);
            
            // The cast with "as" passes null when the structure is not a SketchStructure.
            entity.AddSelectable((ISelect)new SelectObjectInfo(structure as SketchStructure, objectInfo, select));
            entity.AddSelectable((IMovable)new MoveObject2D(objectInfo, this, highlight));

            var bench = objectInfo.GetKitchenBench();
            var stair = objectInfo.GetStairs();
            var column=objectInfo.GetColumn();
            
            SceneElement data = null;
            
             if(bench!=null)
             {
                data = SceneTrackers.GetKitchenBench(bench);
             }else if(stair!=null)
             {
                data = SceneTrackers.GetStairs(stair);
             }else if(objectInfo!=null)
             {
                data = SceneTrackers.GetObject(objectInfo);
             }

            select.SetElement(data);
           structure.selectables.Add(select);
        }

       
    }
}
