/*
 * Modal dialog that collects a name, email address and tax number, sends them to
 * XeroClient.CreateContactAsync and returns the created contact through the out parameter of its
 * ShowDialog overload. Callers must use that overload, because it stores the client that the OK
 * handler needs, and it also restores and saves the window bounds through
 * Search_Form.KeepFormPosition. OK does not close the form by itself. CreateContact sets
 * DialogResult only after a successful call. While a call is pending, the OK button is disabled,
 * and the FormClosing handler uses that to refuse every close.
 */
using System.Drawing;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Xero.Library;
using Xero.NetStandard.OAuth2.Model.Accounting;

namespace PriraTor.Connectors.Xero.Forms
{
    internal class Contact_Form : Form
    {
        private readonly TextBox name_text_box;
        private readonly TextBox email_text_box;
        private readonly TextBox tax_number_text_box;
        /// <summary>
        /// Unlike the Cancel button, this button has no DialogResult, so clicking it only runs
        /// CreateContact; the dialog closes when CreateContact sets DialogResult after Xero accepts
        /// the contact.
        /// </summary>
        private readonly Button ok_button = new Button { Name = "ok_button", Text = "OK" };
        private readonly Button cancel_button = new Button { Name = "cancel_button", Text = "Cancel", DialogResult = DialogResult.Cancel };
        private readonly Label status_label;
        /// <summary>
        /// Set only by the ShowDialog overload; CreateContact calls through it without a check.
        /// </summary>
        private XeroClient _client;
        private Contact _new_contact;

        public Contact_Form()
        {
            Text = "New Contact";
            Size = new Size(420, 220);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            var fields_panel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(4) };
            fields_panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fields_panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // AddField adds a caption label and then its text box, so the two-column panel places
            // each caption to the left of its box, one pair per row.
            name_text_box = AddField(fields_panel, "name_text_box", "Name");
            email_text_box = AddField(fields_panel, "email_text_box", "Email Address");
            tax_number_text_box = AddField(fields_panel, "tax_number_text_box", "Tax Number");
            Controls.Add(fields_panel);
            status_label = Search_Form.AddButtonBar(this, cancel_button, ok_button);

            AcceptButton = ok_button;
            CancelButton = cancel_button;
            ok_button.Click += (sender, e) => CreateContact();
            // The |= keeps a cancel set by any earlier handler. OK is disabled only while
            // CreateContact awaits Xero, so during that time Cancel, Escape and the window's close
            // box are all refused.
            FormClosing += (sender, e) => e.Cancel |= !ok_button.Enabled; // the contact being created is returned once Xero answers
        }

        public DialogResult ShowDialog(IContext context, ISetting form_position, IWin32Window owner, XeroClient client, out Contact new_contact)
        {
            _client = client;
            // This runs before ShowDialog so that saved bounds, when valid, switch StartPosition
            // to Manual and replace the CenterParent placement.
            Search_Form.KeepFormPosition(this, form_position);

            var dialog_result = ShowDialog(owner);
            // The out value is null for every result other than OK, so a cancelled dialog never
            // returns a contact.
            new_contact = dialog_result == DialogResult.OK ? _new_contact : null;
            return dialog_result;
        }

        private static TextBox AddField(TableLayoutPanel panel, string name, string caption)
        {
            var text_box = new TextBox { Name = name, Anchor = AnchorStyles.Left | AnchorStyles.Right };
            panel.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left });
            panel.Controls.Add(text_box);
            return text_box;
        }

        /// <summary>
        /// Trims the text and turns blank input into null, so empty optional fields are sent as
        /// null rather than "". For example, "  Ann " becomes "Ann", and "   " becomes null.
        /// </summary>
        private static string GetText(TextBox text_box)
        {
            var text = text_box.Text.Trim();
            return text.Length == 0 ? null : text;
        }

        private async void CreateContact()
        {
            var contact = new Contact { Name = GetText(name_text_box), EmailAddress = GetText(email_text_box), TaxNumber = GetText(tax_number_text_box) };
            // Only the name is required; email and tax number may stay null.
            if (contact.Name == null)
            {
                status_label.Text = "Please enter the contact's name.";
                name_text_box.Focus();
                return;
            }

            // Disabling OK stops a second request from a repeated click and, through the
            // FormClosing handler, keeps the dialog open until the answer arrives.
            ok_button.Enabled = false;
            status_label.Text = "Creating contact...";
            var create_result = await _client.CreateContactAsync(contact);
            // The form may have been disposed while the request was pending; its controls are then
            // left untouched.
            if (IsDisposed)
            {
                return;
            }
            // OK has to be enabled again before DialogResult is set below; otherwise the
            // FormClosing handler would cancel the close that DialogResult triggers.
            ok_button.Enabled = true;
            if (!create_result.Succeeded)
            {
                // On failure the dialog stays open with the error text, so the user can edit the
                // fields and press OK again.
                status_label.Text = create_result.ErrorMessage;
                return;
            }
            _new_contact = create_result.Value;
            DialogResult = DialogResult.OK;
        }
    }
}
