using Visiblox.Charts;

namespace X2View.GUI.Views.Chart
{
    /// <summary>
    /// Solves a problem with the regular PanBehaviour in version 2.4.0 of Visiblox charts:
    /// The dragging continues even after the right button of the mouse is released.
    /// </summary>
    internal class FixedPanBehaviour : PanBehaviour
    {
        private IBehaviourEventSource mySender;
        private PointerEventContext myContext;
        private bool dragging;

        /// <summary>
        /// The sender is kept so CancelOperation can finish a drag that never got its release
        /// event.
        /// </summary>
        public override void PointerPressed(IBehaviourEventSource sender, PointerEventContext context)
        {
            base.PointerPressed(sender, context);
            mySender = sender;
            dragging = true;
        }

        public override void PointerMoved(IBehaviourEventSource sender, PointerEventContext context)
        {
            base.PointerMoved(sender, context);
            // The last move context stands in for the missing release context when a drag is
            // cancelled.
            myContext = context;
        }

        /// <summary>
        /// The base release only runs while a drag is active, so a stray release without a press is
        /// ignored.
        /// </summary>
        public override void PointerReleased(IBehaviourEventSource sender, PointerEventContext context)
        {
            if (dragging)
                base.PointerReleased(sender, context);
            dragging = false;
        }

        public override void PointerCaptureLost(IBehaviourEventSource sender)
        {
            base.PointerCaptureLost(sender);
            dragging = false;
        }

        /// <summary>
        /// A cancel during a drag forces a release, which ends panning even when the button-up was
        /// never delivered.
        /// </summary>
        public override void CancelOperation()
        {
            base.CancelOperation();
            if (dragging)
                PointerReleased(mySender, myContext);
        }
    }
}
