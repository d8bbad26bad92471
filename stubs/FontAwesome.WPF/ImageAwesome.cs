// Stand-in for the FontAwesome.WPF package (not served by NuGet here): only what UpdatePage uses.
// It shows a Unicode symbol for each icon and turns it while Spin is true.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    public enum FontAwesomeIcon
    {
        Warning,
        ExclamationCircle,
        CheckCircle,
        Refresh
    }

    public class ImageAwesome : Viewbox
    {
        private readonly TextBlock glyph = new TextBlock();
        private readonly RotateTransform rotation = new RotateTransform();
        private FontAwesomeIcon icon;
        private bool spin;

        public ImageAwesome()
        {
            Child = glyph;
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = rotation;
        }

        public FontAwesomeIcon Icon
        {
            get => icon;
            set
            {
                icon = value;
                // This stub shows a Unicode character in the TextBlock's font, with every
                // unmatched icon shown as the last one. The package instead draws each icon's own
                // FontAwesome glyph.
                glyph.Text = value switch
                {
                    FontAwesomeIcon.Warning => "\u26A0",
                    FontAwesomeIcon.ExclamationCircle => "\u2757",
                    FontAwesomeIcon.CheckCircle => "\u2714",
                    _ => "\u21BB"
                };
            }
        }

        public bool Spin
        {
            get => spin;
            set
            {
                spin = value;
                var turn = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever };
                rotation.BeginAnimation(RotateTransform.AngleProperty, value ? turn : null);
            }
        }
    }
}
