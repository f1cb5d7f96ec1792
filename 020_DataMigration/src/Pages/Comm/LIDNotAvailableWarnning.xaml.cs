/*
 * Shows the caller's Warning text in the banner and passes clicks on the Learn more link to
 * LearnMoreClicked subscribers, so Warning must be set before the control loads.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DataMigration.Pages.Comm
{
    /// <summary>
    /// Interaction logic for LIDNotAvailableWarnning.xaml
    /// </summary>
    public partial class LIDNotAvailableWarnning : UserControl
    {
        public LIDNotAvailableWarnning()
        {
            InitializeComponent();
        }

        public event Action LearnMoreClicked;

        private void OnLearnMoreClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // With no subscribers, the click does nothing.
            LearnMoreClicked?.Invoke();
        }

        public static readonly DependencyProperty WarningProperty = 
            DependencyProperty.Register("Warning",
                typeof(string),
                typeof(LIDNotAvailableWarnning),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public string Warning
        {
            get { return (string)GetValue(WarningProperty); }
            set { SetValue(WarningProperty, value);}
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The text is copied only once, on load, so later changes to Warning leave the shown
            // text unchanged.
            TooltipContents.Text = this.Warning;
        }
    }
}
