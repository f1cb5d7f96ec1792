/*
 * Draws a step-progress bar in a single Grid for the wizard's old-PC, new-PC, USB backup and USB
 * restore flows. On Loaded, it reads brushes and images from application resources, then
 * DrawNaviBar builds the Grid columns for three or four steps and fills them. Steps to the left of
 * the current one get a check image and a finish-colored line. The current step is a rounded pill
 * holding an icon and a trimmed label. Later steps get numbered icons over a gray line, and a
 * gradient covers the segment just after the current step.
 */
using norrevex.WpfControls.TrimToolTipText;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DataMigration.Pages.UserControls
{
    /// <summary>
    /// NavigationBar.xaml 的交互逻辑
    /// </summary>
    public partial class NavigationBar : UserControl
    {
        /// <summary>
        /// 进度条类型：旧机子三步、新机子四步、USB备份与恢复
        /// </summary>
        public NavigationBarType navigationBarType
        {
            get { return (NavigationBarType)GetValue(NaviBarTypeProperty); }
            set { SetValue(NaviBarTypeProperty, value); }
        }
        /// <summary>
        /// Has no change callback, and the bar is drawn only from the Loaded handler. The value
        /// must therefore be set before the control loads, or a reload must follow any change.
        /// </summary>
        public static readonly DependencyProperty NaviBarTypeProperty = DependencyProperty.Register("NaviBarType", typeof(NavigationBarType), typeof(NavigationBar), new PropertyMetadata(default(NavigationBarType)));

        /// <summary>
        /// The brushes and images below are null until NavigationBar_Loaded fills them. A missing
        /// resource key also leaves its field null, because of the as cast.
        /// </summary>
        SolidColorBrush curStepBackgroundColor;
        SolidColorBrush curStepForegroundColor;
        LinearGradientBrush gradientLineColor;
        SolidColorBrush grayLineColor;
        SolidColorBrush finishLineColor;
        ImageSource connectImage;
        ImageSource selectImage;
        ImageSource transferImage;
        ImageSource completeImage;
        ImageSource finishStepImage;
        ImageSource stepTwoImage;
        ImageSource stepThreeImage;
        ImageSource stepFourImage;
        public NavigationBar()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(NavigationBar_Loaded);
        }
        /// <summary>
        /// UserControl的Loaded事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void NavigationBar_Loaded(object sender, RoutedEventArgs e)
        {
            // Each lookup uses as, so a missing key or a resource of another type gives null
            // rather than an exception. A null brush or image then draws nothing visible.
            curStepBackgroundColor = Application.Current.Resources["UserControls_NavigationBar_Step_Background"] as SolidColorBrush;
            curStepForegroundColor = Application.Current.Resources["UserControls_NavigationBar_Step_Foreground"] as SolidColorBrush;
            gradientLineColor = Application.Current.Resources["UserControls_NavigationBar_ShortLine"] as LinearGradientBrush;
            grayLineColor = Application.Current.Resources["UserControls_NavigationBar_LongLine"] as SolidColorBrush;
            finishLineColor = Application.Current.Resources["UserControls_NavigationBar_FinishLine"] as SolidColorBrush;
            connectImage = Application.Current.Resources["NavigationBar_StepConnect"] as ImageSource;
            selectImage = Application.Current.Resources["NavigationBar_StepSelect"] as ImageSource;
            transferImage = Application.Current.Resources["NavigationBar_StepTransfer"] as ImageSource;
            completeImage = Application.Current.Resources["NavigationBar_StepComplete"] as ImageSource;
            finishStepImage = Application.Current.Resources["NavigationBar_Check"] as ImageSource;
            stepTwoImage = Application.Current.Resources["NavigationBar_NavigationBar_Step2"] as ImageSource;
            stepThreeImage = Application.Current.Resources["NavigationBar_NavigationBar_Step3"] as ImageSource;
            stepFourImage = Application.Current.Resources["NavigationBar_NavigationBar_Step4"] as ImageSource;

            // Loaded can fire again when the control re-enters the visual tree. DrawNaviBar clears
            // both columns and children each time, so repeated loads rebuild the bar instead of
            // stacking elements.
            DrawNaviBar(navigationBarType);
        }

        /// <summary>
        /// 根据进度条类型初始化步骤条
        /// </summary>
        /// <param name="naviType"></param>
        private void InitColumns(NavigationBarType naviType)
        {
            // Clearing first makes a redraw replace the old layout instead of adding to it.
            Grid_Panel.ColumnDefinitions.Clear();
            // Column 0 is a 2 px left margin. Odd columns hold step markers sized to their content
            // (Auto). Even columns from 2 onward are star-sized line segments that share the spare
            // width equally.
            ColumnDefinition borderCol0 = new ColumnDefinition();
            borderCol0.Width = new GridLength(2, GridUnitType.Pixel);
            ColumnDefinition borderCol1 = new ColumnDefinition();
            borderCol1.Width = GridLength.Auto;
            ColumnDefinition borderCol2 = new ColumnDefinition();
            borderCol2.Width = new GridLength(1, GridUnitType.Star);
            ColumnDefinition borderCol3 = new ColumnDefinition();
            borderCol3.Width = GridLength.Auto;

            ColumnDefinition borderCol4 = new ColumnDefinition();
            borderCol4.Width = new GridLength(1, GridUnitType.Star);
            ColumnDefinition borderCol5 = new ColumnDefinition();
            borderCol5.Width = GridLength.Auto;

            Grid_Panel.ColumnDefinitions.Add(borderCol0);
            Grid_Panel.ColumnDefinitions.Add(borderCol1);
            Grid_Panel.ColumnDefinitions.Add(borderCol2);
            Grid_Panel.ColumnDefinitions.Add(borderCol3);
            Grid_Panel.ColumnDefinitions.Add(borderCol4);
            Grid_Panel.ColumnDefinitions.Add(borderCol5);
            // Four-step types add one more line segment (column 6) and one more marker (column 7),
            // giving 9 columns (0–8). Three-step types end with 7 columns (0–6), so their 4 px
            // right margin lands at index 6.
            switch (naviType)
            {
                case NavigationBarType.NewPCStep1:
                case NavigationBarType.NewPCStep2:
                case NavigationBarType.NewPCStep3:
                case NavigationBarType.NewPCStep4:
                case NavigationBarType.USBBackupStep1:
                case NavigationBarType.USBBackupStep2:
                case NavigationBarType.USBBackupStep3:
                    ColumnDefinition borderCol6 = new ColumnDefinition();
                    borderCol6.Width = new GridLength(1, GridUnitType.Star);
                    ColumnDefinition borderCol7 = new ColumnDefinition();
                    borderCol7.Width = GridLength.Auto;
                    Grid_Panel.ColumnDefinitions.Add(borderCol6);
                    Grid_Panel.ColumnDefinitions.Add(borderCol7);
                    break;
            }
            ColumnDefinition borderCol8 = new ColumnDefinition();
            borderCol8.Width = new GridLength(4, GridUnitType.Pixel);
            Grid_Panel.ColumnDefinitions.Add(borderCol8);
        }

        /// <summary>
        /// 画线段，颜色不连续
        /// </summary>
        /// <param name="brush"></param>
        /// <param name="colStart"></param>
        /// <param name="colSpan"></param>
        private void DrawLine(Brush brush, int colStart, int colSpan)
        {
            // Draws a bar 2 px tall. With an explicit height it centers vertically, and it
            // stretches across all the spanned columns.
            Border b = new Border();
            Grid.SetColumn(b, colStart);
            Grid.SetColumnSpan(b, colSpan);
            b.Height = 2;
            b.Background = brush;
            // Grid draws later children over earlier ones at the same ZIndex. The call order in
            // DrawNaviBar therefore decides overlap: a later line covers an earlier one, and icons
            // added after a line sit on top of it.
            Grid_Panel.Children.Add(b);
        }

        /// <summary>
        /// Step行：图标+文字，text统一一行标示且有tooltip+ … 
        /// 绘制当前步骤时调用该函数
        /// </summary>
        /// <param name="image"></param>
        /// <param name="text"></param>
        /// <param name="col"></param>
        private void DrawCurrentStep(ImageSource image, string text, int col)
        {
            // A height of 20 with a corner radius of 10 (half the height) gives the pill fully
            // rounded ends.
            Border b_border = new Border();
            b_border.Margin = new Thickness(0, 2, 0, 2);
            b_border.Height = 20;
            b_border.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            b_border.Background = curStepBackgroundColor;
            b_border.CornerRadius = new CornerRadius(10);
            Grid.SetColumn(b_border, col);
            StackPanel stackPanel = new StackPanel();
            stackPanel.Orientation = Orientation.Horizontal;
            b_border.Child = stackPanel;

            Image image1 = new Image();
            image1.Margin = new Thickness(8, 4, 0, 4);
            image1.Width = 12;
            image1.Height = 12;
            image1.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            image1.Source = image;

            // The label stays on one line and is cut with an ellipsis once it reaches MaxWidth.
            TrimToolTipTextBlock textBlock = new TrimToolTipTextBlock();
            textBlock.Margin = new Thickness(4, 3, 8, 3);
            textBlock.Text = text;
            textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            textBlock.Height = 14;
            textBlock.FontSize = 10;

            // The width comes from the navigationBarType property, not from DrawNaviBar's
            // parameter, so the two must agree. Four-step types cap the label at 202 px.
            // Three-step types, which take the default branch, cap it at 234 px.
            switch (navigationBarType)
            {
                case NavigationBarType.NewPCStep1:
                case NavigationBarType.NewPCStep2:
                case NavigationBarType.NewPCStep3:
                case NavigationBarType.NewPCStep4:
                case NavigationBarType.USBBackupStep1:
                case NavigationBarType.USBBackupStep2:
                case NavigationBarType.USBBackupStep3:
                    textBlock.MaxWidth = 202;
                    break;
                default:
                    textBlock.MaxWidth = 234;
                    break;
            }
            textBlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            textBlock.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            textBlock.Foreground = curStepForegroundColor;
            stackPanel.Children.Add(image1);
            stackPanel.Children.Add(textBlock);
            // The pill sits alone in an Auto column, so a longer label, up to MaxWidth, widens
            // that column and narrows the star-sized line columns.
            Grid_Panel.Children.Add(b_border);
        }

        /// <summary>
        /// 绘制非当前步骤的步骤，image
        /// </summary>
        /// <param name="image"></param>
        /// <param name="columnNumber"></param>
        private void DrawStepImage(ImageSource image, int columnNumber)
        {
            // A step that is not current shows as a bare 16×16 icon with no text. Because its size
            // is fixed, it centers in its column.
            Image image1 = new Image();
            image1.Width = 16;
            image1.Height = 16;
            image1.Source = image;
            Grid.SetColumn(image1, columnNumber);
            Grid_Panel.Children.Add(image1);
        }

        /// <summary>
        /// 绘制进度条
        /// </summary>
        /// <param name="naviType"></param>
        private void DrawNaviBar(NavigationBarType naviType)
        {
            // Columns are rebuilt before the children are cleared and redrawn. Every element
            // placed below depends on the column indexes created there.
            InitColumns(naviType);
            Grid_Panel.Children.Clear();
            // Any type not listed here leaves the bar empty apart from its columns.
            switch (naviType)
            {
                case NavigationBarType.NewPCStep1:  // 1/4
                    DrawCurrentStep(connectImage, DataMigration.Properties.Resources.NaviBarTextConnect, 1);
                    // Example for step 1 of 4: the gray line spans columns 2–6 behind markers 3
                    // and 5. The gradient then repaints only column 2. The icons at 3, 5 and 7 are
                    // added last, so they cover the line.
                    DrawLine(grayLineColor, 2, 5);
                    DrawLine(gradientLineColor, 2, 1);  // 渐变色，两侧为透明色
                    DrawStepImage(stepTwoImage, 3);
                    DrawStepImage(stepThreeImage, 5);
                    DrawStepImage(stepFourImage, 7);
                    break;
                case NavigationBarType.NewPCStep2:  // 2/4
                    DrawStepImage(finishStepImage, 1);
                    DrawLine(finishLineColor, 2, 1);
                    DrawCurrentStep(selectImage, DataMigration.Properties.Resources.NaviBarTextSelect, 3);
                    DrawLine(grayLineColor, 4, 3);
                    DrawLine(gradientLineColor, 4, 1);
                    DrawStepImage(stepThreeImage, 5);
                    DrawStepImage(stepFourImage, 7);
                    break;
                case NavigationBarType.NewPCStep3:  // 3/4
                    DrawStepImage(finishStepImage, 1);
                    // The finish line spans columns 2–4. It runs under the check at column 3 up to
                    // the current pill at column 5.
                    DrawLine(finishLineColor, 2, 3);
                    DrawStepImage(finishStepImage, 3);
                    DrawCurrentStep(transferImage, DataMigration.Properties.Resources.NaviBarTextTransfer, 5);
                    DrawLine(grayLineColor, 6, 1);
                    DrawLine(gradientLineColor, 6, 1);
                    DrawStepImage(stepFourImage, 7);
                    break;
                case NavigationBarType.NewPCStep4:  // 4/4
                    DrawStepImage(finishStepImage, 1);
                    // On the final step, one finish line across columns 2–6 links all three checks
                    // to the pill at column 7, and no gray or gradient segment remains.
                    DrawLine(finishLineColor, 2, 5);
                    DrawStepImage(finishStepImage, 3);
                    DrawStepImage(finishStepImage, 5);
                    DrawCurrentStep(completeImage, DataMigration.Properties.Resources.NaviBarTextComplete, 7);
                    break;

                // Three-step bars use only markers 1, 3 and 5. Column 6 is the right margin, so no
                // line or icon is placed there.
                case NavigationBarType.OldPCStep1:  // 1/3
                    DrawCurrentStep(connectImage, DataMigration.Properties.Resources.NaviBarTextConnect, 1);
                    DrawLine(grayLineColor, 2, 3);
                    DrawLine(gradientLineColor, 2, 1);
                    DrawStepImage(stepTwoImage, 3);
                    DrawStepImage(stepThreeImage, 5);
                    break;
                case NavigationBarType.OldPCStep2:  // 2/3
                    DrawStepImage(finishStepImage, 1);
                    DrawLine(finishLineColor, 2, 1);
                    DrawCurrentStep(transferImage, DataMigration.Properties.Resources.NaviBarTextTransfer, 3);
                    DrawLine(grayLineColor, 4, 1);
                    DrawLine(gradientLineColor, 4, 1);
                    DrawStepImage(stepThreeImage, 5);
                    break;
                case NavigationBarType.OldPCStep3:  // 3/3
                    DrawStepImage(finishStepImage, 1);
                    DrawLine(finishLineColor, 2, 3);
                    DrawStepImage(finishStepImage, 3);
                    DrawCurrentStep(completeImage, DataMigration.Properties.Resources.NaviBarTextComplete, 5);
                    break;

                case NavigationBarType.USBBackupStep1:  // 1/4
                    DrawCurrentStep(connectImage, DataMigration.Properties.Resources.NaviBarTextConnectUSB, 1);
                    DrawLine(grayLineColor, 2, 5);
                    DrawLine(gradientLineColor, 2, 1);  // 渐变色，两侧为透明色
                    DrawStepImage(stepTwoImage, 3);
                    DrawStepImage(stepThreeImage, 5);
                    DrawStepImage(stepFourImage, 7);
                    break;
                case NavigationBarType.USBBackupStep2:  // 2/4
                    DrawStepImage(finishStepImage, 1);
                    DrawLine(finishLineColor, 2, 1);
                    DrawCurrentStep(selectImage, DataMigration.Properties.Resources.NaviBarTextSelect, 3);
                    DrawLine(grayLineColor, 4, 3);
                    DrawLine(gradientLineColor, 4, 1);
                    DrawStepImage(stepThreeImage, 5);
                    DrawStepImage(stepFourImage, 7);
                    break;
                case NavigationBarType.USBBackupStep3:  // 3/4
                    DrawStepImage(finishStepImage, 1);
                    DrawLine(finishLineColor, 2, 3);
                    DrawStepImage(finishStepImage, 3);
                    DrawCurrentStep(transferImage, DataMigration.Properties.Resources.NaviBarTextUSBBackupProgress, 5);
                    DrawLine(grayLineColor, 6, 1);
                    DrawLine(gradientLineColor, 6, 1);
                    DrawStepImage(stepFourImage, 7);
                    break;
                // The restore flow starts at the selection step, so its first pill uses the select
                // image with the backup-selection text.
                case NavigationBarType.USBRestoreStep1:  // 1/3
                    DrawCurrentStep(selectImage, DataMigration.Properties.Resources.NaviBarTextSelectBackup, 1);
                    DrawLine(grayLineColor, 2, 3);
                    DrawLine(gradientLineColor, 2, 1);  // 渐变色，两侧为透明色
                    DrawStepImage(stepTwoImage, 3);
                    DrawStepImage(stepThreeImage, 5);

                    break;
                case NavigationBarType.USBRestoreStep2:  // 2/3
                    DrawStepImage(finishStepImage, 1);
                    DrawLine(finishLineColor, 2, 1);
                    DrawCurrentStep(transferImage, DataMigration.Properties.Resources.NaviBarTextUSBBackupProgress, 3);
                    DrawLine(grayLineColor, 4, 1);
                    DrawLine(gradientLineColor, 4, 1);
                    DrawStepImage(stepThreeImage, 5);

                    break;
            }
        }
    }
}
