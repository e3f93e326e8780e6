// Stand-in for the host program's connector SDK (PriraTor.Connectors.Sdk): the host's list-choice dialog. It opens no
// window: each call takes the next answer the host queued and picks the items with that text (several separated by '|'
// when more than one may be chosen); when there is no answer or no item fits, the user is taken to have cancelled.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace PriraTor.Connectors.Sdk.Client
{
    public class FormTools
    {
        private readonly Queue<string> _answers;

        internal FormTools(Queue<string> answers)
        {
            _answers = answers;
        }

        public ActionResult ShowChooseFromListForm(string title, string prompt, IEnumerable<string> items, IEnumerable<int> selected_indexes,
            bool multi_select, out IEnumerable<int> chosen_indexes, ISetting form_position = null, IWin32Window owner = null)
        {
            var item_list = items.ToList();
            var answer = _answers.Count > 0 ? _answers.Dequeue() : null;
            var wanted = answer == null ? new string[0] : multi_select ? answer.Split('|') : new[] { answer };

            chosen_indexes = wanted
                .Select(text => item_list.FindIndex(item => string.Equals(item, text.Trim(), StringComparison.OrdinalIgnoreCase)))
                .Where(index => index >= 0)
                .ToList();

            return chosen_indexes.Any() ? ActionResult.Success : ActionResult.UserCancel;
        }

        public ActionResult ShowChooseFromListForm(string title, string prompt, IEnumerable<string> items, IEnumerable<string> selected_items,
            bool multi_select, out IEnumerable<string> chosen_items, ISetting form_position = null, IWin32Window owner = null)
        {
            var item_list = items.ToList();
            var result = ShowChooseFromListForm(title, prompt, item_list, null, multi_select, out IEnumerable<int> indexes, form_position, owner);
            chosen_items = indexes.Select(index => item_list[index]).ToList();
            return result;
        }

        public ActionResult ShowChooseFromListForm(string title, string prompt, IEnumerable<string> items, string selected_item,
            out string chosen_item, ISetting form_position = null, IWin32Window owner = null)
        {
            var item_list = items.ToList();
            var result = ShowChooseFromListForm(title, prompt, item_list, null, false, out IEnumerable<int> indexes, form_position, owner);
            chosen_item = result == ActionResult.Success ? item_list[indexes.First()] : selected_item;
            return result;
        }
    }

    public static class FormToolsExtensions
    {
        // The same dialog for callers that name the owner parameter owner_window.
        public static ActionResult ShowChooseFromListForm(this FormTools form_tools, string title, string prompt, IEnumerable<string> items,
            IEnumerable<int> selected_indexes, bool multi_select, out IEnumerable<int> chosen_indexes, ISetting form_position = null,
            IWin32Window owner_window = null)
        {
            return form_tools.ShowChooseFromListForm(title, prompt, items, selected_indexes, multi_select, out chosen_indexes, form_position, owner_window);
        }
    }
}
