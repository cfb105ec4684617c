using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Airflow.Annotations;

namespace DBUtil
{
    // Delegates for tree visitor functions
    [ComVisible(false)]
    public delegate void TreeVisitor<in T>(T nodeData, object param);
    [ComVisible(false)]
    public delegate bool TreeFilterVisitor<in T>(T nodeData, object param);

    /// <summary>
    /// A general tree node whose visibility and selection raise PropertyChanged, so bound WPF lists
    /// follow filtering and selection.
    /// </summary>
    [Serializable]
    [DataContract(IsReference = true)]
    [ComVisible(false)]
    public class Tree<T> : INotifyPropertyChanged // General tree with any number of children per node
    {
        // Private data
        private T _data;
        private LinkedList<Tree<T>> _children;
        private Tree<T> _parent;
        private bool _isVisible;
        private bool _isSelected;

        // Public constructor
        // An optional parent can be supplied
        public Tree(T data, Tree<T> parent = null)
        {
            _data = data;
            _parent = parent;
            // New nodes start visible. Only a filter pass hides them.
            _isVisible = true;
            _children = new LinkedList<Tree<T>>();
        }

        // Public data
        // The data at this node
        public T Data
        {
            get => _data;
            set => _data = value;
        }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                _isVisible = value;
                RaisePropertyChanged("IsVisible");
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                RaisePropertyChanged("IsSelected");
            }
        }

        // The children of this node, which are themselves trees
        public LinkedList<Tree<T>> Children
        {
            get => _children;
            set => _children = value;
        }

        // The parent of this node
        // Set to null for the Root() node
        public Tree<T> Parent
        {
            get => _parent;
            set => _parent = value;
        }

        // Public methods
        // Add a child to this node, and return the child
        public Tree<T> AddChild(T data)
        {
            // The child records this node as its parent, so Remove can later unlink it from this
            // list.
            var child = new Tree<T>(data, this);
            _children.AddLast(child);
            return child;
        }

        public void Remove() // Remove this item and its children from the tree
        {
            // Each child unlinks itself from this list as it is removed, so the loop keeps taking
            // the first entry until the list is empty. A foreach would fail because the list
            // changes during the loop.
            while (Children.Any())
            {
                var item = Children.First;
                item.Value.Remove();
            }
            // A root has no parent, so only its descendants are unlinked.
            Parent?.Children.Remove(this);
        }

        // Get a particular child
        public Tree<T> GetChild(int childIndex)
        {
            // Reaching an index walks the linked list from the start, so the cost grows with the
            // index.
            if (childIndex > _children.Count - 1)
            {
                throw new ArgumentException("Out of range", nameof(childIndex));
            }
            var item = _children.First;
            for (var n = 0; n < childIndex; n++)
            {
                item = item.Next;
            }
            return item.Value;
        }

        // Get the parent of this node
        // Each node has exactly one parent
        // The root() has a null parent
        public Tree<T> GetParent()
        {
            return _parent;
        }

        // The data held at this node
        public T GetData()
        {
            return _data;
        }

        // The number of children
        public int GetChildCount()
        {
            return _children.Count;
        }

        // Traverse the tree
        public void Traverse(Tree<T> node, TreeVisitor<T> start, TreeVisitor<T> end, object param = null)
        {
            // start runs before the children and end after them, giving callers both pre-order and
            // post-order hooks.
            start(node._data, param); // node visited
            foreach (var child in node._children)
            {
                Traverse(child, start, end, param);
            }
            end(node._data, param); // back from node
        }

        // Apply a filter rule to the leaf nodes
        public void FilterLeafNodes(Tree<T> node, TreeFilterVisitor<T> action, object param = null)
        {
            // Only leaves receive the filter result. Run AdjustForVisibility afterwards to bring
            // the branches into line.
            if (node.Children.Any())
            {
                foreach (var child in node._children)
                    FilterLeafNodes(child, action, param);
            }
            else
                node.IsVisible = action(node._data, param);
        }

        // Select an item
        public bool SelectItem(Tree<T> node, T item)
        {
            // The search stops at the first matching leaf. Branch data is never compared.
            var found = false;
            if (node.Children.Any())
            {
                foreach (var child in node._children)
                {
                    if (!SelectItem(child, item)) continue;
                    found = true;
                    break;
                }
            }
            else if (node.Data.Equals(item))
            {
                node.IsSelected = true;
                found = true;
            }
            return found;
        }

        // Apply visibility setting up and down the tree as nodes are filtered
        public bool AdjustForVisibility(Tree<T> node)
        {
            if (node.Children.Any())
            {
                // A branch is visible only if at least one child ends up visible. Every child is
                // still visited because |= always evaluates its right side, and leaves keep the
                // value set by the filter.
                node.IsVisible = false;
                foreach (var child in node._children)
                    node.IsVisible |= AdjustForVisibility(child);
            }
            return node.IsVisible;
        }

        // Clear selections
        public void ClearSelections()
        {
            // Clears this node and then every descendant.
            IsSelected = false;
            if (Children == null) return;
            foreach (var tree in Children)
            {
                tree.ClearSelections();
            }
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
