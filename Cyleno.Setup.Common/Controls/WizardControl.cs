/*
 * A wizard container that shows one WizardPage at a time above a 48-pixel bar, with Back, Next and
 * Cancel anchored at the bottom right. The buttons' clicks are passed on as BackClick, NextClick
 * and CancelClick, with the wizard as sender, so the host decides what each one does. Setting
 * SelectedPage registers and parents the page if needed, hides the other pages and sizes the
 * chosen page to the area above the bar. OnLayout places the buttons within that bar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Cyleno.Setup.Common.Controls
{
    /// <summary>
    /// A wizard: the page area with one page shown at a time above a bar with the Back, Next and
    /// Cancel buttons. SizeWizard is the size of the window that holds it.
    /// </summary>
    public class WizardControl : Control
    {
        /// <summary>
        /// Pages are sized to Height minus this value, and the buttons are centred vertically in
        /// this band.
        /// </summary>
        private const int ButtonBarHeight = 48;
        private WizardPage m_selectedPage;

        public WizardControl()
        {
            BackButton = new Button { Text = "< &Back", Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            NextButton = new Button { Text = "&Next >", Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            CancelButton = new Button { Text = "Cancel", Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            BackButton.Click += (sender, e) => BackClick?.Invoke(this, EventArgs.Empty);
            NextButton.Click += (sender, e) => NextClick?.Invoke(this, EventArgs.Empty);
            CancelButton.Click += (sender, e) => CancelClick?.Invoke(this, EventArgs.Empty);
            Controls.AddRange(new Control[] { BackButton, NextButton, CancelButton });
            WizardPages = new List<WizardPage>();
        }

        public event EventHandler BackClick;
        public event EventHandler NextClick;
        public event EventHandler CancelClick;

        public List<WizardPage> WizardPages { get; private set; }
        public Size SizeWizard { get; set; }
        public Button BackButton { get; private set; }
        public Button NextButton { get; private set; }
        public Button CancelButton { get; private set; }

        public WizardPage SelectedPage
        {
            get { return m_selectedPage; }
            set
            {
                // A page not yet listed is added to WizardPages and made a child control, so any
                // page can be selected directly without registering it first.
                if (!WizardPages.Contains(value))
                    WizardPages.Add(value);
                if (value.Parent != this)
                    Controls.Add(value);
                foreach (var page in WizardPages)
                    page.Visible = page == value;
                // The page size is set only when a page is selected, from the wizard's size at
                // that moment.
                value.Bounds = new Rectangle(0, 0, Width, Height - ButtonBarHeight);
                m_selectedPage = value;
            }
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // Centres the buttons in the bar: with Height 400 and 23-pixel buttons, top = 352 + 12
            // = 364.
            int top = Height - ButtonBarHeight + (ButtonBarHeight - NextButton.Height) / 2;
            // Cancel sits 12 pixels from the right edge, Next 12 pixels left of Cancel, and Back
            // directly against Next; with Width 500 and 75-pixel buttons this gives x values 413,
            // 326 and 251.
            CancelButton.Location = new Point(Width - CancelButton.Width - 12, top);
            NextButton.Location = new Point(CancelButton.Left - NextButton.Width - 12, top);
            BackButton.Location = new Point(NextButton.Left - BackButton.Width, top);
        }
    }
}
