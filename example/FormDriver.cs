using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace PriraTor.Connectors.Xero.Example
{
    /// <summary>
    /// Plays the user's part in the connector's own forms when nobody sits at the screen. Each step names a control of
    /// the open forms (the form opened last first): "name=value" types the value into a text box or selects the grid row
    /// that shows it, "name" clicks the button. Steps run in turn, each once its control is there; forms still open
    /// after a minute are closed.
    /// </summary>
    public sealed class FormDriver : IDisposable
    {
        private readonly Queue<string> _steps;
        private readonly Timer _timer = new Timer { Interval = 200 };
        /// <summary>
        /// The one-minute limit counts from construction, not from the first step.
        /// </summary>
        private readonly DateTime _deadline = DateTime.Now.AddMinutes(1);
        private readonly List<Form> _forms = new List<Form>();

        public FormDriver(IEnumerable<string> steps)
        {
            _steps = new Queue<string>(steps);
            _timer.Tick += (sender, e) => Step();
            // With no steps the timer never starts, so nothing is ever closed by the deadline
            // either.
            _timer.Enabled = _steps.Any();
        }

        private void Step()
        {
            var open_forms = Application.OpenForms.Cast<Form>().ToList();
            // Forms are kept in the order they were first seen, so reversing the list puts the
            // newest first.
            _forms.RemoveAll(form => !open_forms.Contains(form));
            _forms.AddRange(open_forms.Except(_forms));
            var forms = Enumerable.Reverse(_forms).ToList();
            if (DateTime.Now > _deadline)
            {
                _timer.Stop();
                forms.ForEach(form => form.Close());
                return;
            }

            if (!_steps.Any())
            {
                return;
            }

            var step = _steps.Peek();
            var pos = step.IndexOf('=');
            var name = pos < 0 ? step : step.Substring(0, pos);
            var value = pos < 0 ? null : step.Substring(pos + 1);
            var control = forms.SelectMany(form => form.Controls.Find(name, true)).FirstOrDefault(c => c.Visible && c.Enabled);
            var row = (control as DataGridView)?.Rows.Cast<DataGridViewRow>()
                .FirstOrDefault(r => r.Cells.Cast<DataGridViewCell>().Any(cell => Equals(cell.FormattedValue?.ToString(), value)));
            // The step stays queued until its control is visible and enabled, and, for a grid,
            // until a row shows the value.
            if (control == null || (control is DataGridView && row == null))
            {
                return;
            }

            _steps.Dequeue();
            if (row != null)
            {
                // Setting CurrentCell moves the grid's current row; Selected alone only highlights
                // it.
                row.DataGridView.CurrentCell = row.Cells[0];
                row.Selected = true;
            }
            else if (value != null)
            {
                control.Text = value;
            }
            else
            {
                // clicked once this tick is over, since a click may open a dialog of its own
                control.BeginInvoke((Action)((Button)control).PerformClick);
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
