// Stand-in for the general page of the console's monitor wizards: the monitor's name and target
// class. Load shows them, Save writes them to the monitor being authored; errors show on the page.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.EnterpriseManagement.UI;

namespace Microsoft.EnterpriseManagement.Internal.UI.Authoring.Pages
{
    public class MonitorGeneralPage : UIPage
    {
        readonly TextBox _nameTextBox = new TextBox { Name = "nameTextBox", Location = new Point(6, 30), Size = new Size(431, 20) };
        readonly TextBox _targetTextBox = new TextBox { Name = "targetTextBox", Location = new Point(6, 270), Size = new Size(331, 20), ReadOnly = true };
        readonly Label _errorLabel = new Label { Name = "errorLabel", Location = new Point(3, 310), Size = new Size(434, 40), ForeColor = Color.Red };

        public MonitorGeneralPage()
        {
            Size = new Size(447, 440);
            Controls.Add(new Label { Text = "Name:", Location = new Point(3, 12), AutoSize = true });
            Controls.Add(_nameTextBox);
            Controls.Add(new Label { Text = "Monitor target:", Location = new Point(3, 252), AutoSize = true });
            Controls.Add(_targetTextBox);
            Controls.Add(_errorLabel);
        }

        public string PageParamsXml { get; set; }

        public override void LoadPageConfig()
        {
            _nameTextBox.Text = MonitorContext.Monitor.DisplayName;
            _targetTextBox.Text = TargetedType?.DisplayName;
            IsConfigValid = !string.IsNullOrWhiteSpace(_nameTextBox.Text) && TargetedType != null;
        }

        public override bool SavePageConfig()
        {
            if (string.IsNullOrWhiteSpace(_nameTextBox.Text))
            {
                DisplayErrorMessage("Enter a name for the monitor.");
                return false;
            }
            if (TargetedType == null)
            {
                DisplayErrorMessage("Select a target for the monitor.");
                return false;
            }
            MonitorContext.Monitor.DisplayName = _nameTextBox.Text;
            MonitorContext.Monitor.Target = TargetedType;
            return true;
        }

        public void DisplayErrorMessage(string message)
        {
            _errorLabel.Text = message;
        }
    }
}
