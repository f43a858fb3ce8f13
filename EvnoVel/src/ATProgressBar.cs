/*
 * Drives a progress form that animates on its own. Run resets and shows the form and starts a 200
 * ms timer whose ticks step the bar, wrapping back to zero once it reaches the maximum. Stop hides
 * the form and clears IsRunning, so the next tick stops the timer. Reset, Step, Show and Hide do
 * nothing unless ThisAddIn.ManualGetItem is true.
 */
using System.Windows.Forms;

namespace EvnoVel
{
    public class ATProgressBar
    {


        public bool IsRunning { get; private set; }

        private FrmProgressBar progressBar;
        private ATTimer timer;
        private int maxValue;
        /// <summary>
        /// Composite format string: {0} receives the bar value after the next step and {1} the
        /// maximum.
        /// </summary>
        private string displayText = string.Empty;
    

        public ATProgressBar()
        {

            this.progressBar = new FrmProgressBar();

            // The width is saved, set to 0 for the Hide call, then restored so the form keeps its
            // designed width when it is shown later.
            int previousWidth = this.progressBar.Width;

            this.progressBar.Width = 0;

            this.progressBar.Hide();

            this.progressBar.Width = previousWidth;

        }

        public void Initialize(string text)
        {
            this.displayText = text;
        }

        public void Step()
        {
            if (!ThisAddIn.ManualGetItem)
            {
                return;
            }

            // For a text "{0} of {1}", a current value of 4 and a maximum of 10, the bar steps
            // with the label "5 of 10".
            this.progressBar.Step(string.Format(this.displayText, this.progressBar.GetValue() + 1, this.maxValue));
           
        }

        public void Show()
        {
            if (!ThisAddIn.ManualGetItem)
            {
                return;
            }

            this.progressBar.SetVisible(true);
        }

        public void Hide()
        {
            if (!ThisAddIn.ManualGetItem)
            {
                return;
            }

            this.progressBar.SetVisible(false);
        }


        public void Reset(int max, string text)
        {
            if (!ThisAddIn.ManualGetItem)
            {
                return;
            }

            this.progressBar.Reset(max);
            this.maxValue = max;
            this.displayText = text;
        }

        public void ShowCancel()
        {
            this.progressBar.ShowCancel(true);
        }

        public void HideCancel()
        {
            this.progressBar.ShowCancel(false);
        }

        public void Run(int max)
        {
            this.IsRunning = true;
            this.Reset(max, this.displayText);
            this.Show();
            // Set again here because Reset returns before storing max when ManualGetItem is false,
            // and the tick handler compares against this value.
            this.maxValue = max;

            // Stops the timer from any earlier Run so that only one timer drives the bar.
            if (this.timer != null)
            {
                this.timer.Stop();
            }
            this.timer = new ATTimer(200, new ATTimer.TimerEventHandler(UpdateProgessBar));
        }

        public void Stop()
        {
            this.Hide();

            // The timer is not stopped here; its next tick sees IsRunning as false and stops
            // itself.
            this.IsRunning = false;
        }

        private void UpdateProgessBar(ATTimer timer)
        {
            if (this.IsRunning)
            {
                // With a maximum of 3 the bar steps to 1, 2 and 3, then the next tick resets it,
                // so it keeps cycling rather than finishing.
                if (this.maxValue == this.progressBar.GetValue())
                {
                    this.Reset(this.maxValue, this.displayText);
                }
                else
                {
                    this.Step();
                }
            }
            else
            {
                timer.Stop();
            }
        }
    }
}
