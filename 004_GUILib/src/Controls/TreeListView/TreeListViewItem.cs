/*
 * Tree item that knows its nesting depth. It generates TreeListViewItem containers for its
 * children, so each item can find its parent item and take the parent's Level plus one.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace GUILib.Controls.TreeListView
{
    public class TreeListViewItem : TreeViewItem
    {
        /// <summary>
        /// Computed on first read and then cached. An item whose owner is not a TreeListViewItem,
        /// such as one directly under the tree, gets 0, its children 1 and its grandchildren 2.
        /// </summary>
        public int Level
        {
            get
            {
                if (__Level == -1)
                {
                    TreeListViewItem _parent = ItemsControl.ItemsControlFromItemContainer(this) as TreeListViewItem;
                    __Level = (_parent != null) ? _parent.Level + 1 : 0;
                }
                return __Level;
            }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new TreeListViewItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is TreeListViewItem;
        }

        /// <summary>
        /// -1 means the level has not been computed yet.
        /// </summary>
        private int __Level = -1;
    }
}
