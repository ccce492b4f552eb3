using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarraRia.CustomControl
{
    /// <summary>
    /// Draws one of the <c>Icon.*</c> geometries (shapes on a 24 × 24 grid) filled in
    /// <see cref="Control.Foreground"/>, scaled to the control's size.
    /// </summary>
    public class Icon : Control
    {
        /// <summary>The geometry drawn.</summary>
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register(nameof(Data), typeof(Geometry), typeof(Icon),
                new PropertyMetadata(null));

        /// <summary>
        /// Makes the control use its style in Themes/Generic.xaml, whose template draws Data.
        /// Without it nothing is drawn.
        /// </summary>
        static Icon()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(Icon), new FrameworkPropertyMetadata(typeof(Icon)));
        }

        /// <summary>The geometry drawn.</summary>
        public Geometry Data
        {
            get => (Geometry)GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }
    }
}
