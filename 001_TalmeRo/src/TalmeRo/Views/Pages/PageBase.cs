/*
 * Base control for pages: it carries a title, optional header content for a center and a right
 * slot, and virtual hooks for arriving at a page, leaving it and shortcut keys. Header elements
 * placed in those slots get their DataContext bound to the page's, so bindings inside them resolve
 * against the page's view model wherever they are shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GarraRia.Views.Pages
{
    public class PageBase : UserControl
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(PageBase), new PropertyMetadata(""));

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public static readonly DependencyProperty HeaderCenterProperty = DependencyProperty.Register(
            nameof(HeaderCenter), typeof(object), typeof(PageBase), new PropertyMetadata(null, OnHeaderPartChanged));
        public static readonly DependencyProperty HeaderRightProperty = DependencyProperty.Register(
            nameof(HeaderRight), typeof(object), typeof(PageBase), new PropertyMetadata(null, OnHeaderPartChanged));

        public object HeaderCenter { get => GetValue(HeaderCenterProperty); set => SetValue(HeaderCenterProperty, value); }
        public object HeaderRight { get => GetValue(HeaderRightProperty); set => SetValue(HeaderRightProperty, value); }

        private static void OnHeaderPartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only FrameworkElement values get the binding; plain content such as a string is left
            // as it is.
            if (e.NewValue is FrameworkElement fe)
                fe.SetBinding(FrameworkElement.DataContextProperty,
                    new System.Windows.Data.Binding("DataContext") { Source = d });
        }

        /// <summary>Called each time the page is navigated to.</summary>
        public virtual void OnNavigatedTo() { }

        /// <summary>True to allow navigation to continue.</summary>
        public virtual bool OnNavigatingFrom() => true;

        /// <summary>
        /// Does nothing by default; pages override it to react to shortcut keys.
        /// </summary>
        public virtual void OnShortcutKey(KeyEventArgs e) { }
    }
}
