/*
 * Declares the dependency properties of a folder tile used when choosing what to restore. They are
 * a title, a normal image, a checked image and a checked flag, which can be set, styled or bound
 * from XAML. The code-behind has no other logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace DataMigration.Pages.UserControls
{
    /// <summary>
    /// RestoreFolderCheckBox.xaml 的交互逻辑
    /// </summary>
    public partial class RestoreFolderCheckBox : UserControl
    {
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(RestoreFolderCheckBox), new PropertyMetadata(null));
        /// <summary>
        /// Both images are typed as object, so any image source or content is accepted without a
        /// cast.
        /// </summary>
        public object TypeImage
        {
            get { return GetValue(TypeImageProperty); }
            set { SetValue(TypeImageProperty, value); }
        }
        public static readonly DependencyProperty TypeImageProperty = DependencyProperty.Register("TypeImage", typeof(object), typeof(RestoreFolderCheckBox), new PropertyMetadata(null));
        public object TypeCheckImage
        {
            get { return GetValue(TypeCheckImageProperty); }
            set { SetValue(TypeCheckImageProperty, value); }
        }
        public static readonly DependencyProperty TypeCheckImageProperty = DependencyProperty.Register("TypeCheckImage", typeof(object), typeof(RestoreFolderCheckBox), new PropertyMetadata(null));
        /// <summary>
        /// Has no change callback, so nothing in this class reacts when the flag flips.
        /// </summary>
        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool), typeof(RestoreFolderCheckBox), new PropertyMetadata(false));
        public RestoreFolderCheckBox()
        {
            InitializeComponent();
        }
    }
}
