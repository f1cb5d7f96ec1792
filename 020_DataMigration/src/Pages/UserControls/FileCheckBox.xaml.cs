/*
 * A user control exposing a title, two image slots and a nullable check state as dependency
 * properties, so its XAML and parents can bind them. IsChecked and IsTreeNodeChecked hold the same
 * value: the change callback of each writes the new value into the other. The exchange stops after
 * one round, because WPF does not raise a property's change callback when the value set equals the
 * current one.
 */
using System.Windows;
using System.Windows.Controls;

namespace DataMigration.Pages.UserControls
{
    /// <summary>
    /// FileCheckBox.xaml 的交互逻辑
    /// </summary>
    public partial class FileCheckBox : UserControl
    {
        #region DependencyProperty
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(FileCheckBox),
            new PropertyMetadata(null));
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>
        /// Typed as object, so any value the control's XAML can display, such as an image source,
        /// may be bound.
        /// </summary>
        public static readonly DependencyProperty TypeImageProperty =
            DependencyProperty.Register("TypeImage", typeof(object), typeof(FileCheckBox),
            new PropertyMetadata(null));
        public object TypeImage
        {
            get { return GetValue(TypeImageProperty); }
            set { SetValue(TypeImageProperty, value); }
        }

        public static readonly DependencyProperty TypeCheckImageProperty =
            DependencyProperty.Register("TypeCheckImage", typeof(object), typeof(FileCheckBox),
            new PropertyMetadata(null));
        public object TypeCheckImage
        {
            get { return GetValue(TypeCheckImageProperty); }
            set { SetValue(TypeCheckImageProperty, value); }
        }

        /// <summary>
        /// Nullable bool, so a third, indeterminate state can be stored; it defaults to false.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register("IsChecked", typeof(bool?), typeof(FileCheckBox),
            new PropertyMetadata(false, new PropertyChangedCallback(IsCheckedChanged)));
        public bool? IsChecked
        {
            get { return (bool?)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }
        /// <summary>
        /// Copies the new value into IsTreeNodeChecked, whose own callback then writes the same
        /// value back here without raising another change.
        /// </summary>
        private static void IsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue != e.NewValue)
                (d as FileCheckBox).IsTreeNodeChecked = (bool?)e.NewValue;
        }

        /// <summary>
        /// A second name for the same check state; it lets bindings use either property and see
        /// identical values.
        /// </summary>
        public static readonly DependencyProperty IsTreeNodeCheckedProperty =
            DependencyProperty.Register("IsTreeNodeChecked", typeof(bool?), typeof(FileCheckBox),
            new PropertyMetadata(false, new PropertyChangedCallback(IsTreeNodeCheckedChanged)));
        public bool? IsTreeNodeChecked
        {
            get { return (bool?)GetValue(IsTreeNodeCheckedProperty); }
            set { SetValue(IsTreeNodeCheckedProperty, value); }
        }
        /// <summary>
        /// Mirrors the new value into IsChecked, the counterpart of IsCheckedChanged.
        /// </summary>
        private static void IsTreeNodeCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue != e.NewValue)
                (d as FileCheckBox).IsChecked = (bool?)e.NewValue;
        }
        #endregion

        public FileCheckBox()
        {
            InitializeComponent();
        }
    }
}
