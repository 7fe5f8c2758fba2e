/*
 * Keeps the steps in list order and moves the WizardControl between their pages. Next skips steps
 * that are disabled at that moment, and each step it leaves is pushed on a stack, so Back retraces
 * the path actually taken. Start must run before any button is used, since GotoNext reads the
 * current step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Cyleno.Setup.Common.Controls;

namespace Cyleno.Setup.Common.Foundation
{
    /// <summary>
    /// One step of the wizard: its page, whether it is shown, what runs when it is shown and the
    /// check on Next.
    /// </summary>
    public class WizardStep
    {
        public WizardPage Page { get; set; }
        public Func<bool> IsEnabled { get; set; }
        public Action Enter { get; set; }
        public Func<bool> IsValid { get; set; }

        public static WizardStep Of(ICustomDialog dialog)
        {
            return new WizardStep { Page = dialog.GetWizardPage(), IsEnabled = dialog.IsDialogEnabled, Enter = dialog.DialogAction, IsValid = dialog.IsDialogPropertiesValid };
        }
    }

    /// <summary>
    /// Drives the wizard of the main form: Next checks the current step and shows the next step
    /// that is enabled, Back shows the previous one; Next on the last step closes the form.
    /// </summary>
    public class WizardController
    {
        private readonly Form m_mainForm;
        private readonly WizardControl m_wizard;
        private readonly List<WizardStep> m_steps = new List<WizardStep>();
        private readonly Stack<int> m_history = new Stack<int>();
        /// <summary>
        /// -1 means that no step is shown yet, and CurrentStep returns null then.
        /// </summary>
        private int m_current = -1;

        public WizardController(Form mainForm, WizardControl wizard)
        {
            m_mainForm = mainForm;
            m_wizard = wizard;
            // The wizard's buttons are wired here, so they act as soon as the controller exists.
            wizard.NextClick += (sender, e) => GotoNext();
            wizard.BackClick += (sender, e) => GotoBack();
            wizard.CancelClick += (sender, e) => mainForm.Close();
        }

        public IWin32Window MainFormHandle
        {
            get { return m_mainForm; }
        }

        public WizardStep CurrentStep
        {
            get { return m_current < 0 ? null : m_steps[m_current]; }
        }

        public void SetNextButtonState(bool enabled)
        {
            m_wizard.NextButton.Enabled = enabled;
        }

        public void SetBackButtonState(bool enabled)
        {
            m_wizard.BackButton.Enabled = enabled;
        }

        public void Start(IEnumerable<WizardStep> steps)
        {
            m_steps.AddRange(steps);
            // Shows the first enabled step with an empty history, which leaves Back disabled.
            Show(Next(-1));
        }

        public void GotoNext()
        {
            WizardStep current = CurrentStep;
            // When the check fails, nothing is pushed and the same page stays.
            if (current.IsValid != null && !current.IsValid())
                return;
            int next = Next(m_current);
            if (next < 0)
            {
                m_mainForm.Close();
                return;
            }
            // The index of the step being left is pushed, not the index shown next. With steps 0,
            // 1 and 2 and step 1 disabled, Next from 0 shows 2 with history [0], and Back then
            // shows 0.
            m_history.Push(m_current);
            Show(next);
        }

        public void GotoBack()
        {
            // Going back pushes nothing and runs no check, but Show runs the earlier step's Enter
            // again.
            if (m_history.Count > 0)
                Show(m_history.Pop());
        }

        private int Next(int from)
        {
            // IsEnabled is asked again on every Next, so a step can appear or vanish after choices
            // on earlier pages; a null IsEnabled counts as enabled.
            for (int index = from + 1; index < m_steps.Count; index++)
                if (m_steps[index].IsEnabled == null || m_steps[index].IsEnabled())
                    return index;
            return -1;
        }

        private void Show(int index)
        {
            m_current = index;
            WizardStep step = m_steps[index];
            m_wizard.SelectedPage = step.Page;
            SetBackButtonState(m_history.Count > 0);
            SetNextButtonState(true);
            // The label depends only on whether any step follows in the list, enabled or not.
            m_wizard.NextButton.Text = m_steps.Skip(index + 1).Any() ? "&Next >" : "&Finish";
            // Enter runs after the page and buttons are set, so it can change them, for example by
            // disabling Next.
            if (step.Enter != null)
                step.Enter();
        }
    }
}
