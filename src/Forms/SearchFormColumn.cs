/*
 * Defines columns, each a name, title and type, kept in a list that adds a three-argument Add
 * shortcut and a copy method.
 */
using System;
using System.Collections.Generic;

namespace PriraTor.Connectors.Xero.Forms
{
    public class SearchFormColumn
    {
        public string Name { get; set; }

        public string Title { get; set; }

        public SearchFormColumnTypes Type { get; set; }
    }

    public class SearchFormColumnCollection : List<SearchFormColumn>
    {
        // ReSharper disable once RedundantOverload.Global
        public void Add(string name, string title, SearchFormColumnTypes type)
        {
            Add(new SearchFormColumn { Name = name, Title = title, Type = type});
        }

        /// <summary>
        /// The copy shares the same column objects, so editing a column shows in both lists, while
        /// adding or removing does not.
        /// </summary>
        public SearchFormColumnCollection Clone()
        {
            var clone = new SearchFormColumnCollection();
            clone.AddRange(this);
            return clone;
        }
    }
    

}
