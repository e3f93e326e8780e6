/*
 * Modal search dialog. The caller fills SearchColumns and DisplayColumns, attaches SearchHandler
 * and, if wanted, AddItemHandler, then calls the ShowDialog overload, which builds one grid column
 * per display column. A search turns the trimmed text into a dynamic LINQ where clause over the
 * search columns and awaits SearchHandler with it. It then fills one row per result, keeping the
 * result object in the row's Tag. OK or a double-click returns the selected row's object. The
 * static AddButtonBar and KeepFormPosition helpers are shared with Contact_Form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Xero.Library;

namespace PriraTor.Connectors.Xero.Forms
{
    internal class Search_Form : Form
    {
        /// <summary>
        /// Search passes an empty string when the search text is blank, and always passes 0 for
        /// max_results.
        /// </summary>
        public delegate Task<List<object>> SearchDelegate(string linq_where_clause, int max_results);

        /// <summary>
        /// Returns true once an item has been created and stored in NewItem; AddItem then shows
        /// that item as a new grid row.
        /// </summary>
        public delegate bool AddItemDelegate(AddItemEventArgs e);

        public class AddItemEventArgs
        {
            public IContext Context { get; set; }

            public IWin32Window Owner { get; set; }

            public XeroClient Client { get; set; }

            public object NewItem { get; set; }
        }

        /// <summary>
        /// Each column's Name is a dotted member path. BuildWhereClause searches the SearchColumns
        /// by text. DisplayColumns become grid columns, in the same order, when ShowDialog runs, so
        /// they must be filled before it is called.
        /// </summary>
        public SearchFormColumnCollection SearchColumns { get; } = new SearchFormColumnCollection();

        public SearchFormColumnCollection DisplayColumns { get; } = new SearchFormColumnCollection();

        /// <summary>
        /// Search invokes this without a null check, so it must be attached before the first
        /// search, including one started by search_on_open.
        /// </summary>
        public event SearchDelegate SearchHandler;

        public event AddItemDelegate AddItemHandler;

        private readonly TextBox search_text_box = new TextBox { Name = "search_text_box", Dock = DockStyle.Fill };
        private readonly Button search_button = new Button { Name = "search_button", Text = "Search", Dock = DockStyle.Right };
        /// <summary>
        /// Read-only, full-row, single selection, so SelectedRows holds at most the one row whose
        /// Tag ReturnSelectedItem returns.
        /// </summary>
        private readonly DataGridView results_grid = new DataGridView
        {
            Name = "results_grid",
            Dock = DockStyle.Fill,
            ReadOnly = true,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        /// <summary>
        /// This button has no DialogResult; the form closes only when ReturnSelectedItem finds a
        /// selected row.
        /// </summary>
        private readonly Button ok_button = new Button { Name = "ok_button", Text = "OK" };
        private readonly Button cancel_button = new Button { Name = "cancel_button", Text = "Cancel", DialogResult = DialogResult.Cancel };
        private readonly Button add_button = new Button { Name = "add_button", Text = "Add..." };
        private readonly Label status_label;
        private IContext _context;
        private XeroClient _client;
        /// <summary>
        /// The Tag of the chosen row; it is returned only when the dialog ends with OK.
        /// </summary>
        private object _selected_item;

        public Search_Form()
        {
            Size = new Size(640, 420);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;

            var search_panel = new Panel { Dock = DockStyle.Top, Height = 30, Padding = new Padding(4) };
            search_panel.Controls.Add(search_text_box);
            search_panel.Controls.Add(search_button);
            // The Fill grid is added before the docked panels because WinForms docks the last
            // added control first. The grid then gets only the space left between the search panel
            // and the button bar.
            Controls.Add(results_grid);
            Controls.Add(search_panel);
            status_label = AddButtonBar(this, cancel_button, ok_button, add_button);

            AcceptButton = ok_button;
            CancelButton = cancel_button;
            // Initial focus goes to the search box, where ProcessDialogKey turns Enter into a
            // search.
            ActiveControl = search_text_box;
            search_button.Click += (sender, e) => Search();
            ok_button.Click += (sender, e) => ReturnSelectedItem();
            results_grid.CellDoubleClick += (sender, e) =>
            {
                // A double-click on the column header row reports RowIndex -1 and is ignored.
                if (e.RowIndex >= 0)
                {
                    ReturnSelectedItem();
                }
            };
            add_button.Click += (sender, e) => AddItem();
        }

        public DialogResult ShowDialog(IContext context, ISetting form_position, XeroClient client, string title, bool allow_add_item, bool search_on_open, IWin32Window owner, out object selected_item)
        {
            _context = context;
            _client = client;
            Text = title;
            add_button.Visible = allow_add_item;
            // Columns are created from DisplayColumns here, so any change to DisplayColumns after
            // this call does not reach the grid.
            foreach (var column in DisplayColumns)
            {
                results_grid.Columns.Add(CreateGridColumn(column));
            }
            if (search_on_open)
            {
                // The search runs on Shown, after the window is visible. With an empty box it
                // passes an empty where clause.
                Shown += (sender, e) => Search();
            }
            KeepFormPosition(this, form_position);

            var dialog_result = ShowDialog(owner);
            selected_item = dialog_result == DialogResult.OK ? _selected_item : null;
            return dialog_result;
        }

        protected override bool ProcessDialogKey(Keys key_data)
        {
            // Enter in the search box starts a search instead of pressing the AcceptButton, which
            // would return whatever row was selected before. Returning true marks the key as
            // handled.
            if (key_data == Keys.Enter && ActiveControl == search_text_box)
            {
                search_button.PerformClick();
                return true;
            }
            return base.ProcessDialogKey(key_data);
        }

        // Adds the bottom row of buttons (right to left) and the status label below it; returns the label.
        internal static Label AddButtonBar(Form form, params Button[] buttons)
        {
            // Right-to-left flow puts the first button passed at the right edge. Search_Form
            // passes Cancel, OK, Add, so Add ends up leftmost.
            var button_panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            button_panel.Controls.AddRange(buttons);
            var status_label = new Label { Name = "status_label", Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(4, 0, 4, 0) };
            form.Controls.Add(button_panel);
            // The label is added after the button panel, so it is docked first and sits at the
            // very bottom.
            form.Controls.Add(status_label);
            return status_label;
        }

        // Restores the form's bounds from "x,y,width,height" when they are valid and visible, and stores them there on close.
        internal static void KeepFormPosition(Form form, ISetting form_position)
        {
            // Each comma-separated part that is not an integer becomes null. "100,50,640,420"
            // gives four values. A null or empty setting gives one null, and "1,2,x,4" contains a
            // null, so both keep the form's default placement.
            var values = (form_position.Value ?? string.Empty).Split(',').Select(value => int.TryParse(value, out int number) ? number : (int?)null).ToArray();
            if (values.Length == 4 && values.All(value => value.HasValue))
            {
                var bounds = new Rectangle(values[0].Value, values[1].Value, values[2].Value, values[3].Value);
                // Bounds with no width or height, or bounds that touch no screen's working area,
                // are ignored so the form cannot open off screen.
                if (bounds.Width > 0 && bounds.Height > 0 && Screen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(bounds)))
                {
                    // Manual is required; with any other StartPosition the form is moved again
                    // when shown.
                    form.StartPosition = FormStartPosition.Manual;
                    form.Bounds = bounds;
                }
            }
            form.FormClosed += (sender, e) =>
            {
                // When the form is minimized or maximized, Bounds describes that state, so
                // RestoreBounds is stored to reopen at the normal size.
                var bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
                form_position.Value = $"{bounds.X},{bounds.Y},{bounds.Width},{bounds.Height}";
            };
        }

        private static DataGridViewColumn CreateGridColumn(SearchFormColumn column)
        {
            var grid_column = column.Type == SearchFormColumnTypes.Boolean ? (DataGridViewColumn)new DataGridViewCheckBoxColumn() : new DataGridViewTextBoxColumn();
            grid_column.Name = column.Name;
            grid_column.HeaderText = column.Title;
            switch (column.Type)
            {
                case SearchFormColumnTypes.Date:
                    // "d" is the current culture's short date pattern; "N2" shows two decimals
                    // with group separators, e.g. 1234.5 as 1,234.50 under an English culture.
                    grid_column.DefaultCellStyle.Format = "d";
                    break;
                case SearchFormColumnTypes.Decimal:
                    grid_column.DefaultCellStyle.Format = "N2";
                    grid_column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    break;
                case SearchFormColumnTypes.Integer:
                    grid_column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    break;
            }
            return grid_column;
        }

        private string BuildWhereClause(string search_text)
        {
            if (search_text.Length == 0)
            {
                return string.Empty;
            }

            // Backslashes are escaped before quotes, so the backslashes added for quotes are not
            // doubled; the parser's backslash escape reads them back. For example, typing Ab"c
            // gives the literal "ab\"c". The text is lowercased to match the ToLower() applied to
            // each member.
            var text_literal = "\"" + search_text.ToLower().Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            return string.Join(" || ", SearchColumns.Select(column =>
            {
                var path_parts = column.Name.Split('.');
                // Every prefix of the path, including the full path, is null-checked before
                // ToString() runs. With the columns "Name" and "Contact.Name", the clause is (Name
                // != null && Name.ToString().ToLower().Contains("ab")) || (Contact != null &&
                // Contact.Name != null && Contact.Name.ToString().ToLower().Contains("ab")). An
                // empty SearchColumns also yields an empty clause.
                var null_checks = Enumerable.Range(1, path_parts.Length).Select(length => string.Join(".", path_parts.Take(length)) + " != null && ");
                return "(" + string.Concat(null_checks) + column.Name + ".ToString().ToLower().Contains(" + text_literal + "))";
            }));
        }

        private async void Search()
        {
            var where_clause = BuildWhereClause(search_text_box.Text.Trim());
            search_button.Enabled = false;
            status_label.Text = "Searching...";
            try
            {
                _context.LogDebugMessage(LogLevel.Debug, "Searching with where clause: {0}", where_clause);
                var search_results = await SearchHandler(where_clause, 0);
                // The form may have been closed and disposed while the handler ran; the results
                // are then dropped.
                if (IsDisposed)
                {
                    return;
                }
                // Rows are cleared only after results arrive, so a failed search leaves the
                // previous rows in place.
                results_grid.Rows.Clear();
                foreach (var item in search_results)
                {
                    AddGridRow(item);
                }
                status_label.Text = $"Items found: {search_results.Count}";
            }
            catch (Exception ex)
            {
                _context.LogException(LogLevel.Error, ex, false);
                // Any exception from the handler is logged and its message shown in the status
                // label; the dialog stays open.
                status_label.Text = ex.Message;
            }
            finally
            {
                // Runs on every path, so the search button is enabled again after a failure as
                // well.
                search_button.Enabled = true;
            }
        }

        private DataGridViewRow AddGridRow(object item)
        {
            // One cell value per display column, in the order the grid columns were created. Each
            // value is the one XeroUtility.GetPropertyValue returns for the column's Name.
            var row = results_grid.Rows[results_grid.Rows.Add(DisplayColumns.Select(column => XeroUtility.GetPropertyValue(_context, item, column.Name)).ToArray())];
            row.Tag = item;
            return row;
        }

        private void ReturnSelectedItem()
        {
            // With no row selected, OK does nothing and the dialog stays open.
            if (results_grid.SelectedRows.Count > 0)
            {
                _selected_item = results_grid.SelectedRows[0].Tag;
                DialogResult = DialogResult.OK;
            }
        }

        private void AddItem()
        {
            var add_item_args = new AddItemEventArgs { Context = _context, Owner = this, Client = _client };
            // The comparison with true treats an unattached handler (null) the same as a refusal.
            if (AddItemHandler?.Invoke(add_item_args) == true)
            {
                // With full-row selection, moving the current cell selects the new row, so OK
                // right afterwards returns the new item.
                results_grid.CurrentCell = AddGridRow(add_item_args.NewItem).Cells[0];
            }
        }
    }
}
