/*
 * Holds sizing values for a result screen and raises PropertyChanged on each change so that bound
 * WPF elements refresh. Setting CycleBorderSize also notifies CycleCorner, because that radius is
 * computed from the border size rather than stored.
 */
using System.Windows;

namespace DataMigration.Pages
{
    public class ResultUIModel : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Calls the handlers only when at least one is attached, so a change with no subscribers
        /// does nothing.
        /// </summary>
        private void RaisePropertyChange(string pName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(pName));
            }
        }

        private double _cycleBorderSize;
        public double CycleBorderSize
        {
            get => _cycleBorderSize;
            set
            {
                _cycleBorderSize = value;
                RaisePropertyChange("CycleBorderSize");
                // CycleCorner has no field or setter, so without this second notification any
                // binding to it would keep the old radius.
                RaisePropertyChange("CycleCorner");
            }
        }

        /// <summary>
        /// Half the border size rounds a square border into a circle: a size of 40 gives a radius
        /// of 20 on every corner.
        /// </summary>
        public CornerRadius CycleCorner => new CornerRadius(CycleBorderSize / 2);

        private double _topFont;
        public double TopFont
        {
            get => _topFont;
            set
            {
                _topFont = value;
                RaisePropertyChange("TopFont");
            }
        }
        private double _bottomFont;
        public double BottomFont
        {
            get => _bottomFont;
            set
            {
                _bottomFont = value;
                RaisePropertyChange("BottomFont");
            }
        }

        private Thickness _cycleMargin;
        public Thickness CycleMargin
        {
            get => _cycleMargin;
            set
            {
                _cycleMargin = value;
                RaisePropertyChange("CycleMargin");
            }
        }
    }
}
