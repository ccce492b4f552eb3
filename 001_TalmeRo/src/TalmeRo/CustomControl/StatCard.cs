using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarraRia.CustomControl
{
    /// <summary>
    /// Özet ekranlardaki rakam kartı. Tanıtım yazısı, rakam, rakamın
    /// altına isteğe bağlı not; isteğe bağlı renkli çizgi.
    /// </summary>
    public class StatCard : Control
    {
        /// <summary>Tanıtım yazısı.</summary>
        public static readonly DependencyProperty CaptionProperty =
            DependencyProperty.Register(nameof(Caption), typeof(string), typeof(StatCard),
                new PropertyMetadata(""));

        /// <summary>Gösterilen rakam.</summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(string), typeof(StatCard),
                new PropertyMetadata(""));

        /// <summary>Rakamın altındaki not. Yoksa <c>null</c>.</summary>
        public static readonly DependencyProperty FootnoteProperty =
            DependencyProperty.Register(nameof(Footnote), typeof(string), typeof(StatCard),
                new PropertyMetadata(null));

        /// <summary>Renkli çizgi. Yoksa <c>null</c>.</summary>
        public static readonly DependencyProperty AccentProperty =
            DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(StatCard),
                new PropertyMetadata(null));

        static StatCard()
        {
            // Without this override, style lookup falls back to Control's default style, which has
            // no template, so the card would render nothing.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(StatCard), new FrameworkPropertyMetadata(typeof(StatCard)));
        }

        /// <summary>Tanıtım yazısı.</summary>
        public string Caption
        {
            get => (string)GetValue(CaptionProperty);
            set => SetValue(CaptionProperty, value);
        }

        /// <summary>Gösterilen rakam. Biçimleme bağlama katmanında yapılır.</summary>
        public string Value
        {
            get => (string)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>Rakamın altındaki not. Yoksa <c>null</c>.</summary>
        public string Footnote
        {
            // Unlike Caption and Value, the default here is null rather than an empty string, so
            // an empty string counts as a set note and not an absent one.
            get => (string)GetValue(FootnoteProperty);
            set => SetValue(FootnoteProperty, value);
        }

        /// <summary>Renkli çizgi. Yoksa <c>null</c>.</summary>
        public Brush Accent
        {
            // Accent also defaults to null, so the coloured line is absent unless a brush is set.
            get => (Brush)GetValue(AccentProperty);
            set => SetValue(AccentProperty, value);
        }
    }
}
