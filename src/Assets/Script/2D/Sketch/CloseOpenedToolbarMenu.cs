/*
 * Closes toolbar menus: it calls CloseAllMenusExcept() when a press starts outside the UI, and
 * CloseAllMenus() when the selection tracker reports a new item.
 */
namespace Walkthrough2D.Sketch {
    public class CloseOpenedToolbarMenu : IUpdateWalkthrough2D
    {
        public void Update(W2DStructure structure) {
            var state = structure.input;
            if(state.clickStart && !state.wasClickStartOverUI) {
                Toolbar.self.CloseAllMenusExcept();
            }

            if(structure.selectedTracker.HasNewItem()) {
                Toolbar.self.CloseAllMenus();
            }
        }
    }
}
