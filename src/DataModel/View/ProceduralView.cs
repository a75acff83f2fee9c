/*
 * Holds, per entity, the pluggable strategies that create, destroy, refresh and test the state of
 * a procedurally generated view, plus an optional scene element. AddOrGetProceduralView attaches
 * the component once, fills every strategy slot with shared do-nothing objects, and caches the
 * component on the entity. Callers then swap in real strategies through the chainable setters, or
 * through SetupBuilderFields when one object fills all three view roles.
 */
using UnityEngine;

namespace Walkthrough2D
{
    public sealed class ProceduralView : BaseComponent
    {
        /// <summary>
        /// Shared null-object defaults, one instance each, handed to every new view so the slots
        /// hold a usable object until a setter replaces it. These are plain static fields, so
        /// reassigning one changes the default only for views set up afterwards.
        /// </summary>
        public static ViewCreator DefaultCreator = new NullCreator();
        public static ViewDestroyer DefaultDestroyer = new NullDestroyer();
        public static StateChecker FalseStateChecker = new NullStateChecker();
        public static ViewRefresher DefaultRefresher = new NullViewRefresher();
        public ViewDestroyer destroyer;

        void AssignDefault()
        {
            creator = DefaultCreator;
            destroyer = DefaultDestroyer;
            refresher = DefaultRefresher;
            needsModifyUpdate = FalseStateChecker;
            isDestroyed = FalseStateChecker;
        }

        /// <summary>
        /// Defaults are assigned only when the component is newly added, so an existing view keeps
        /// the strategies it was configured with; the cache on the entity is refreshed on every
        /// call either way.
        /// </summary>
        public static ProceduralView AddOrGetProceduralView(BaseEntity entity)
        {
            ProceduralView proceduralView = entity.GetComponent<ProceduralView>();
            if (proceduralView == null)
            {
                proceduralView = entity.AddComponent<ProceduralView>();
                proceduralView.AssignDefault();
            }
            entity.cached.proceduralView = proceduralView;
            return proceduralView;
        }

        /// <summary>
        /// The three slots are set before createdView is read and passed to the entity core, so the
        /// core receives whatever object the builder exposes at the moment of this call; the
        /// builder's Create is not invoked here.
        /// </summary>
        public void SetupBuilderFields<T>(T builder) where T : ViewCreator, ViewDestroyer, ViewRefresher
        {
            SetCreator(builder);
            SetDestroyer(builder);
            SetRefresher(builder);
            entity.core.SetCore(builder.createdView);
        }
    
        public ViewCreator creator { get; private set; }
        /// <summary>
        /// Unlike the two condition setters, this setter and the destroyer and refresher setters
        /// store null as given.
        /// </summary>
        public ProceduralView SetCreator(ViewCreator obj)
        {
            creator = obj;
            return this;
        }

        public SceneElement sceneElement { get; private set; }
        public ProceduralView SetSceneElement(SceneElement element)
        {
            sceneElement = element;
            return this;
        }

        public StateChecker isDestroyed { get; private set; }

        /// <summary>
        /// A null condition is replaced by the shared always-false checker, so by default the view
        /// never reports itself destroyed; SetNeedsModifyChecker does the same.
        /// </summary>
        public ProceduralView SetIsDestroyedCondition(StateChecker obj)
        {
            isDestroyed = obj ?? FalseStateChecker;
            return this;
        }

        public ProceduralView SetDestroyer(ViewDestroyer obj)
        {
            destroyer = obj;
            return this;
        }

        public StateChecker needsModifyUpdate { get; private set; }

        public ProceduralView SetNeedsModifyChecker(StateChecker obj)
        {
            needsModifyUpdate = obj ?? FalseStateChecker;
            return this;
        }

        public ViewRefresher refresher { get; private set; }

        public ProceduralView SetRefresher(ViewRefresher obj)
        {
            refresher = obj;
            return this;
        }

        /// <summary>
        /// Null object: Create does nothing and createdView is always null.
        /// </summary>
        private class NullCreator : ViewCreator
        {
            public GameObject createdView { get { return null; } }
            public void Create()
            {
            }
        }

        private class NullDestroyer : ViewDestroyer
        {
            public void Destroy()
            {
            }
        }

        /// <summary>
        /// Always answers false; used for both the destroyed and the needs-modify conditions.
        /// </summary>
        private class NullStateChecker : StateChecker
        {
            public bool IsTrue()
            {
                return false;
            }
        }
        private class NullViewRefresher : ViewRefresher
        {
            public void Refresh()
            {
            }
        }
    }
}
