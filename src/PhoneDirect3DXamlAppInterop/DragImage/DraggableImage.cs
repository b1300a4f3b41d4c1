/*
 * Shows one image in a grid that the user can drag. The grid's RenderTransform is the public
 * translate transform, and each ManipulationDelta adds its move to it, so translate holds the
 * summed offset.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DragImage
{
    /// <summary>
    /// An image the user moves with a finger; translate holds how far it was moved.
    /// </summary>
    public class DraggableImage : Grid
    {
        public TranslateTransform translate = new TranslateTransform();
        private Image image = new Image();

        public DraggableImage()
        {
            Children.Add(image);
            RenderTransform = translate;
            ManipulationDelta += DraggableImage_ManipulationDelta;
        }

        public ImageSource Source
        {
            get { return image.Source; }
            set { image.Source = value; }
        }

        void DraggableImage_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            // Deltas add up: drags of (10, 0) then (5, -3) leave the image moved by (15, -3).
            translate.X += e.DeltaManipulation.Translation.X;
            translate.Y += e.DeltaManipulation.Translation.Y;
        }
    }
}
