using System;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Resources;


namespace LoadingControl.Control
{
    public partial class LoadingAnimation
    {
        private System.Threading.Timer timerLoading;

        public LoadingAnimation()
        {
            InitializeComponent();

            // One-shot timer: fires once after 20000 ms and, with a period of 0, never repeats.
            timerLoading = new System.Threading.Timer(new TimerCallback(LoadingTooLong), null, 20000, 0);
        }

        /// <summary>
        /// Runs on a thread-pool thread, so it must not touch the visual tree directly.
        /// </summary>
        private void LoadingTooLong(object stateInfo)
        {
            // Check if the control is still visible. The proper way is
            // to check the IsVisible property, but Silverlight doesn't seem
            // to like that...
            if (this.Parent != null)
            {
                // OK: It's still there. Now we want to run back on the UI thread
                // to remove the blocks: this stops the animation.
                this.Dispatcher.BeginInvoke(new Action(LoadingBarTurnOff));     // Runs the 'LoadingBarTurnOff' callback on the UI thread.
            }
        }


        private void LoadingBarTurnOff()
        {
            if (this.Parent == null)
                return;
            // When the control sits inside the grid named "gMainGrid", the blocks are kept and the
            // animation keeps running.
            var parent = VisualTreeHelper.GetParent(this.Parent) as Grid;
            if (parent != null && parent.Name == "gMainGrid")
            {
                return;                    
            }

            // Removing the blocks leaves the storyboard nothing to draw, which stops the
            // animation.
            LayoutRoot.Children.Clear();            
        }
    }
}
