/*
 * Declares the dependency properties of a PC choice tile: a title, a tip, a default image, a
 * checked image and a checked flag. Being dependency properties, they can be set, styled or bound
 * from XAML. The code-behind holds no logic beyond registering them.
 */
using System.Windows;
using System.Windows.Controls;

namespace DataMigration.Pages.UserControls
{
    /// <summary>
    /// PCRadioButton.xaml 的交互逻辑
    /// </summary>
    public partial class PCRadioButton : UserControl
    {
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(PCRadioButton), new PropertyMetadata(null));
        public string Tips
        {
            get { return (string)GetValue(TipsProperty); }
            set { SetValue(TipsProperty, value); }
        }
        public static readonly DependencyProperty TipsProperty = DependencyProperty.Register("Tips", typeof(string), typeof(PCRadioButton), new PropertyMetadata(null));
        /// <summary>
        /// Typed as object, so any image source or content can be assigned. The getter returns it
        /// without a cast.
        /// </summary>
        public object PCDefaultImage
        {
            get { return GetValue(PCDefaultImageProperty); }
            set { SetValue(PCDefaultImageProperty, value); }
        }
        public static readonly DependencyProperty PCDefaultImageProperty = DependencyProperty.Register("PCDefaultImage", typeof(object), typeof(PCRadioButton), new PropertyMetadata(null));
        public object PCCheckedImage
        {
            get { return GetValue(PCCheckedImageProperty); }
            set { SetValue(PCCheckedImageProperty, value); }
        }
        public static readonly DependencyProperty PCCheckedImageProperty = DependencyProperty.Register("PCCheckedImage", typeof(object), typeof(PCRadioButton), new PropertyMetadata(null));
        /// <summary>
        /// Exposed as a plain flag with no change callback, so checking one tile does not uncheck
        /// others through this code.
        /// </summary>
        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool), typeof(PCRadioButton), new PropertyMetadata(false));
        public PCRadioButton()
        {
            InitializeComponent();
        }
    }
}
