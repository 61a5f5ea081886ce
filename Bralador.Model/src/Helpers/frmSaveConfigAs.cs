namespace Bralador.Model.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;

    /// <summary>Asks for the name of a new or renamed equipment configuration; a name already used is refused.</summary>
    public class frmSaveConfigAs : Form
    {
        /// <summary>
        /// Only picks the window title: ConfigurationNew gives "New Configuration" and any other
        /// value gives "Rename Configuration". Both types check the name the same way.
        /// </summary>
        public enum DialogType
        {
            ConfigurationNew,
            ConfigurationEdit
        }

        /// <summary>
        /// Public so the caller can read the name after the dialog returns OK; by then it holds the
        /// trimmed text.
        /// </summary>
        public readonly TextBox tbxName;
        private readonly Label m_LblProblem;
        /// <summary>
        /// Copied by ToList at construction, so later changes to the caller's sequence are not
        /// seen.
        /// </summary>
        private readonly List<string> m_Taken;

        public frmSaveConfigAs(DialogType type, IEnumerable<string> namesTaken)
        {
            // A null sequence counts as empty, and null entries are dropped so Problem can Trim
            // every entry.
            m_Taken = (namesTaken ?? new string[0]).Where(x => x != null).ToList();
            Text = type == DialogType.ConfigurationNew ? "New Configuration" : "Rename Configuration";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(330, 100);

            var label = new Label { Text = "Configuration name:", Location = new Point(10, 14), AutoSize = true };
            tbxName = new TextBox { Location = new Point(125, 11), Size = new Size(195, 20) };
            m_LblProblem = new Label { Location = new Point(10, 40), Size = new Size(310, 15), ForeColor = Color.FromArgb(0xC0, 0, 0) };
            var ok = new Button { Text = "OK", Location = new Point(164, 66), Size = new Size(75, 23) };
            var cancel = new Button { Text = "Cancel", Location = new Point(245, 66), Size = new Size(75, 23), DialogResult = DialogResult.Cancel };
            // OK has no DialogResult of its own, so the form stays open while Problem reports
            // something; only a passing name sets OK and closes it.
            ok.Click += delegate
            {
                string problem = Problem(tbxName.Text);
                // A passing name clears any earlier message.
                m_LblProblem.Text = problem ?? string.Empty;
                if (problem != null)
                    return;
                // For example, "  Main " is handed back as "Main", the form the check compared.
                tbxName.Text = tbxName.Text.Trim();
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.AddRange(new Control[] { label, tbxName, m_LblProblem, ok, cancel });
            // Enter runs the same check as clicking OK, and Escape acts as Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>Why the name can't be taken, or null.</summary>
        public string Problem(string name)
        {
            // Null counts as empty, so null and whitespace-only text both give "Enter a name.".
            string wanted = (name ?? string.Empty).Trim();
            if (wanted.Length == 0)
                return "Enter a name.";
            // Both sides are trimmed and case is ignored, so "MAIN" clashes with a taken " main".
            if (m_Taken.Any(x => string.Equals(x.Trim(), wanted, StringComparison.InvariantCultureIgnoreCase)))
                return "There is a configuration of that name already.";
            return null;
        }
    }
}
