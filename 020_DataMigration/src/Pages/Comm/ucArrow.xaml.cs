/*
 * Animates two arrow shapes sliding right along a line. Each arrow re-enters behind the other once
 * it passes the control's width, and when the animation stops, two static arrows replace them. A
 * timer drives the motion through the dispatcher. StartAnimation and StopAnimation both call Reset
 * first, and Show sizes the line, sets visibility and always leaves the control stopped.
 */
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DataMigration.Pages.Comm {
    /// <summary>
    /// Interaction logic for ucArrow.xaml
    /// </summary>
    public partial class ucArrow : UserControl {
        System.Timers.Timer aTimer = new System.Timers.Timer();
        private double left1;
        private double left2;
        private int stepWidth = 1;
        private int leftPad = 10;
        public ucArrow() {
            InitializeComponent();
            aTimer.Elapsed += new ElapsedEventHandler(ATimer_Elapsed);
            // Integer division gives 16 ms, about 60 ticks per second.
            aTimer.Interval = 1000/60;
        }

        private void ATimer_Elapsed(object sender, ElapsedEventArgs e) {
            // Timer events arrive off the UI thread, so position changes go through the
            // dispatcher.
            this.Dispatcher.Invoke(DispatcherPriority.Background,new Action( ()=>{
                left1 += stepWidth;
                if(left1 > this.Width) {
                    // Wrapping keeps the arrows Width - leftPad apart: with Width 100, after 101
                    // ticks left1 is 101 and left2 is 11, so left1 becomes 11 - 90 = -79.
                    left1 = left2 - (this.Width - leftPad);
                }
                Canvas.SetLeft(arr1, left1);
                left2 += stepWidth;
                if (left2 > this.Width) {
                    left2 = left1 - (this.Width - leftPad);
                }
                Canvas.SetLeft(arr2, left2);
            }));
        }

        public void StartAnimation() {
            Reset();
            if (!aTimer.Enabled) {
                aTimer.Start();
            }
            arrStop1.Visibility = arrStop2.Visibility = Visibility.Hidden;
            arr1.Visibility = arr2.Visibility = Visibility.Visible;
        }

        public void StopAnimation() {
            Reset();
            if (aTimer.Enabled) {
                aTimer.Stop();
            }
            Canvas.SetLeft(arrStop1, 11);
            Canvas.SetLeft(arrStop2, this.Width - 11);
            arrStop1.Visibility = arrStop2.Visibility = Visibility.Visible;
            arr1.Visibility = arr2.Visibility = Visibility.Hidden;
        }

        public void Show(bool show = true) {
            line.X2 = this.Width;
            if (show) {
                this.Visibility = Visibility.Visible;
            } else {
                this.Visibility = Visibility.Hidden;
            }
            StopAnimation();
        }

        public void Reset() {
            left1 = 0;
            // Starts the second arrow one spacing (Width - leftPad) behind the first.
            left2 = -(this.Width - leftPad);
        }
    }
}
