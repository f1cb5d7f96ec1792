/*
 * Stand-in for the maker's WPF control library (assembly WpfControls), which is not in the source:
 * the controls the client's views name, each a plain WPF control of the kind its name says.
 */
using System.Windows;
using System.Windows.Controls;

namespace norrevex.WpfControls.ImageButton
{
    /// <summary>A button drawn with an image.</summary>
    public class ImageButton : Button
    {
    }
}

namespace norrevex.WpfControls.GifImage
{
    /// <summary>An image that would animate a GIF; here it shows its first frame.</summary>
    public class GifImage : Image
    {
    }
}

namespace norrevex.WpfControls.TruncationText
{
    /// <summary>A text block that cuts long text with an ellipsis.</summary>
    public class TruncationTextBlock : TextBlock
    {
        public TruncationTextBlock()
        {
            TextTrimming = TextTrimming.CharacterEllipsis;
        }
    }
}

namespace norrevex.WpfControls.TrimToolTipText
{
    /// <summary>A text block that shows its whole text as the tool tip.</summary>
    public class TrimToolTipTextBlock : TextBlock
    {
        public TrimToolTipTextBlock()
        {
            SetBinding(ToolTipProperty, new System.Windows.Data.Binding("Text") { Source = this });
        }
    }
}

namespace norrevex.WpfControls.TextBox
{
    /// <summary>The status ("Default", "Warn") a text box's style shows.</summary>
    public static class LMATextBoxProperties
    {
        public static readonly DependencyProperty StatusProperty = DependencyProperty.RegisterAttached(
            "Status", typeof(string), typeof(LMATextBoxProperties), new PropertyMetadata("Default"));

        public static string GetStatus(DependencyObject element) { return (string)element.GetValue(StatusProperty); }

        public static void SetStatus(DependencyObject element, string value) { element.SetValue(StatusProperty, value); }
    }
}
