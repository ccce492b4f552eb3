using System.Windows;
using System.Windows.Media;

namespace GarraRia.CustomControl
{
    /// <summary>
    /// Attached properties read by the button, menu and field templates: an icon drawn beside
    /// the content, and the corner radius of the control's border.
    /// </summary>
    public static class ControlHelper
    {
        /// <summary>Icon geometry shown beside the content. Null shows none.</summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.RegisterAttached(
                "Icon", typeof(Geometry), typeof(ControlHelper),
                new FrameworkPropertyMetadata(null));

        /// <summary>Corner radius of the control's border.</summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.RegisterAttached(
                "CornerRadius", typeof(CornerRadius), typeof(ControlHelper),
                new FrameworkPropertyMetadata(default(CornerRadius)));

        /// <summary>
        /// The static Get/Set pair lets XAML set Icon as an attached property on any element. An
        /// element that never set it reads null.
        /// </summary>
        public static Geometry GetIcon(DependencyObject obj)
        {
            return (Geometry)obj.GetValue(IconProperty);
        }

        public static void SetIcon(DependencyObject obj, Geometry value)
        {
            obj.SetValue(IconProperty, value);
        }

        /// <summary>
        /// An unset element reads the default CornerRadius, zero on every corner, so its border is
        /// square.
        /// </summary>
        public static CornerRadius GetCornerRadius(DependencyObject obj)
        {
            return (CornerRadius)obj.GetValue(CornerRadiusProperty);
        }

        public static void SetCornerRadius(DependencyObject obj, CornerRadius value)
        {
            obj.SetValue(CornerRadiusProperty, value);
        }
    }
}
