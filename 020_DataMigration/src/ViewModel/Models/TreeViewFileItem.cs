using DMigration.NamedPipeProtocol;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace DataMigration.Model.USB
{
    /// <summary>
    /// A node of the USB backup file tree (a category, folder or file from the service's
    /// HierarchicalFileItem). The check box is tri-state: checking or unchecking a node applies to
    /// its whole subtree, and a parent becomes true when all children are true, false when all are
    /// false, and null otherwise. After a user change the node that was clicked (only that one)
    /// calls TreeviewItemIsCheckChanged, so the owner recomputes its totals once.
    /// </summary>
    public class TreeViewFileItem : INotifyPropertyChanged
    {
        private bool? _isChecked = false;
        private bool _isSelected;
        private bool _isExpanded;
        private readonly long _size;

        public event PropertyChangedEventHandler PropertyChanged;

        public TreeViewFileItem(FileItem item)
        {
            ID = item.ID;
            Name = item.Name;
            SrcPath = item.SrcPath;
            Type = item.Type;
            CategoryType = item.CategoryType;
            _size = item.Size;
            Children = new List<TreeViewFileItem>();
        }

        public string ID { get; private set; }
        public string Name { get; private set; }
        public string SrcPath { get; private set; }
        public CoreItemType Type { get; private set; }
        public CoreCategoryType CategoryType { get; private set; }

        public List<TreeViewFileItem> Children { get; private set; }
        public TreeViewFileItem Parent { get; set; }

        /// <summary>Number of files under the node (set while the tree is built).</summary>
        public long FileCount { get; set; }

        /// <summary>Bytes under the node: a leaf's own size, or the sum of its children's.</summary>
        public long Size
        {
            get { return Children.Count == 0 ? _size : Children.Sum(c => c.Size); }
        }

        /// <summary>Checked files under the node: all when checked, none when unchecked.</summary>
        public long CheckedFileCount
        {
            get
            {
                if (_isChecked == true) return FileCount;
                if (_isChecked == false) return 0;
                return Children.Sum(c => c.CheckedFileCount);
            }
        }

        public long CheckedSize
        {
            get
            {
                if (_isChecked == true) return Size;
                if (_isChecked == false) return 0;
                return Children.Sum(c => c.CheckedSize);
            }
        }

        /// <summary>Owner's callback after a check change made on this node.</summary>
        public Action<TreeViewFileItem, bool?> TreeviewItemIsCheckChanged { get; set; }

        public bool? IsChecked
        {
            get { return _isChecked; }
            set
            {
                // Only a node with children can be set to the mixed state, and only by its
                // children; a click on a mixed box checks it.
                if (value == null && Children.Count == 0)
                {
                    value = true;
                }
                if (value == _isChecked)
                {
                    return;
                }
                SetIsChecked(value, true, true);
                TreeviewItemIsCheckChanged?.Invoke(this, _isChecked);
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                _isExpanded = value;
                OnPropertyChanged("IsExpanded");
            }
        }

        private void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            _isChecked = value;
            if (updateChildren && value.HasValue)
            {
                foreach (TreeViewFileItem child in Children)
                {
                    child.SetIsChecked(value, true, false);
                }
            }
            if (updateParent && Parent != null)
            {
                Parent.VerifyCheckState();
            }
            OnPropertyChanged("IsChecked");
            OnPropertyChanged("CheckedFileCount");
            OnPropertyChanged("CheckedSize");
        }

        private void VerifyCheckState()
        {
            bool? state = null;
            for (int i = 0; i < Children.Count; i++)
            {
                bool? current = Children[i].IsChecked;
                if (i == 0)
                {
                    state = current;
                }
                else if (state != current)
                {
                    state = null;
                    break;
                }
            }
            SetIsChecked(state, false, true);
        }

        private void OnPropertyChanged(string prop)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }
    }
}
