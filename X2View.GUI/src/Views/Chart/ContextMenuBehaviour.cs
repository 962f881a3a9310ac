/*
 * Shows a context menu when the chart pointer is released, and keeps the behaviour canvas's
 * ContextMenu in step with the Menu property through construction, Init and DeInit.
 */
using System.Windows.Controls;
using Visiblox.Charts;

namespace X2View.GUI.Views.Chart
{
    /// <summary>
    /// Behaviour used to display a context menu.
    /// </summary>
    public class ContextMenuBehaviour : BehaviourBase
    {
        public ContextMenuBehaviour()
            : base("ContextMenu")
        {
        }

        private ContextMenu menu;

        public ContextMenu Menu
        {
            get { return menu; }
            // The old menu is closed first so it does not stay open once it is detached; the
            // canvas is updated only if it already exists, and Init handles the case where it does
            // not yet.
            set
            {
                if (menu != null)
                {
                    menu.IsOpen = false; // Close already menu before changing the menu.
                }
                menu = value;
                if (BehaviourCanvas != null)
                {
                    BehaviourCanvas.ContextMenu = menu;
                }
            }
        }

        public override void PointerReleased(IBehaviourEventSource sender, PointerEventContext context)
        {
            if(Menu == null)
                return;

            Menu.PlacementTarget = BehaviourCanvas;
            Menu.IsOpen = true;
        
            sender.BehaviourCanvas.ReleaseMouseCapture();
        }

        protected override void Init()
        {
            // Attaches a menu that was set before the canvas existed.
            BehaviourCanvas.ContextMenu = Menu;
        }

        public override void DeInit()
        {
            if (Menu != null) Menu.IsOpen = false;
        }
    }
}
