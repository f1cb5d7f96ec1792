/*
 * A WPF control whose look comes from a theme style keyed to its own type, with one FillColor
 * dependency property of type Color that a template can bind to.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Evritra.DropboxUI
{
    public class LoadingWin10 : System.Windows.Controls.Control
    {
        public static readonly DependencyProperty FillColorProperty;
        static LoadingWin10()
        {
            // Points DefaultStyleKey at LoadingWin10, so WPF looks up a style for this type and
            // not the one for Control.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(LoadingWin10), new FrameworkPropertyMetadata(typeof(LoadingWin10)));
            // FillColor reads back Colors.DarkBlue until something sets it.
            FillColorProperty = DependencyProperty.Register("FillColor", typeof(Color), typeof(LoadingWin10),
                new UIPropertyMetadata(Colors.DarkBlue, new PropertyChangedCallback(OnFillColorChanged)));
        }

        private static void OnFillColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            
        }
          
        [Description("背景色"), Category("个性配置"), DefaultValue("#FF668899")]
        public Color FillColor
        {
            get { return (Color)GetValue(FillColorProperty); }
            set { SetValue(FillColorProperty, value); }
        }

    }
}
