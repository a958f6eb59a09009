using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Runtime.CompilerServices;
using BelvoVex.Models;

namespace BelvoVex.Windows.StoreManagement
{
    /// <summary>
    /// One row of the permission tree on the right. Its label is looked up
    /// again whenever the language changes.
    /// </summary>
    public sealed class PermissionRow : INotifyPropertyChanged
    {
        /// <summary>The permission node this row represents. A group header's node has no key.</summary>
        public PermissionNode node { get; }

        private Nullable<bool> _isChecked = false;

        private bool _isExpanded = true;

        /// <summary>
        /// Empty until setCount is first called, so nothing shows beside the name before then.
        /// </summary>
        private string _countText = "";
        public PermissionRow(PermissionNode node, PermissionRow parent)
        {
            this.node = node;
            this.parent = parent;
        }
        /// <summary>The parent row, or null for a top-level row.</summary>
        public PermissionRow parent { get; }

        /// <summary>
        /// A group header is recognised only by its null key.
        /// </summary>
        public bool isGroup => node.key == null;

        /// <summary>
        /// Looked up every time, so a changed language is reflected the next time a
        /// row is shown — the caller notifies the rows; nothing is re-created.
        /// </summary>
        public string label => L.i[node.labelKey];

        /// <summary>
        /// A permission row is shifted right, and a permission that depends on
        /// another permission shifts further.
        /// </summary>
        public Thickness indent
        {
            get
            {
                if (isGroup)
                {
                    return new Thickness(0);
                }

                // Left margins: a group gets 0, a permission 48, and a permission that requires
                // another 72.
                return node.requires == null ? new Thickness(48, 0, 0, 0) : new Thickness(72, 0, 0, 0);
            }
        }

        /// <summary>
        /// The check state of this row.
        /// </summary>
        public Nullable<bool> isChecked => _isChecked;

        public void setChecked(Nullable<bool> value)
        {
            // Equal values, including null against null, raise no event. Null is the third, mixed
            // state.
            if (_isChecked == value)
            {
                return;
            }
            _isChecked = value;
            notify("isChecked");
        }

        public bool isExpanded => _isExpanded;

        /// <summary>
        /// false while the parent is collapsed.
        /// </summary>
        public bool isVisible => parent?.isExpanded ?? true;

        public void toggleExpanded()
        {
            _isExpanded = !_isExpanded;
            notify("isExpanded");
            // Each child's isVisible reads this row's isExpanded, so the children must be told
            // here; they would not pick up the change on their own.
            foreach (PermissionRow child in children)
            {
                child.notify("isVisible");
            }
        }
        /// <summary>On / total in the group, shown next to a group's name.</summary>
        public string countText => _countText;

        public void setCount(int on, int total)
        {
            // Invariant keeps the digits independent of the current culture; on 3 and total 5 give
            // "3/5". An unchanged text raises no event.
            string text = FormattableString.Invariant($"{on}/{total}");
            if (_countText == text)
            {
                return;
            }
            _countText = text;
            notify("countText");
        }

        /// <summary>
        /// Re-reads <see cref="label"/> and tells the row —
        /// called by the caller right after the language changes.
        /// </summary>
        public void refreshLabel() => notify("label");

        public List<PermissionRow> children { get; } = new List<PermissionRow>();

        public event PropertyChangedEventHandler PropertyChanged;


        private void notify(string name)
        {
            // The name must match the property name exactly, or a binding won't refresh.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
