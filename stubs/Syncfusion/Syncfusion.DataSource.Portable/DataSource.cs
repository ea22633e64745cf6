// Stand-in for Syncfusion.DataSource.DataSource and its descriptors (Syncfusion.DataSource.Portable.dll),
// which no registry here serves. It filters, sorts and groups a source list into DisplayItems.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Syncfusion.DataSource.Extensions;

namespace Syncfusion.DataSource
{
    public enum LiveUpdateMode
    {
        Default,
        AllowDataShaping
    }

    public class SortDescriptor
    {
        public string PropertyName { get; set; }
        public ListSortDirection Direction { get; set; }
    }

    public class GroupDescriptor
    {
        public string PropertyName { get; set; }

        /// <summary>
        /// Orders the groups; without one they are ordered by key.
        /// </summary>
        public IComparer<GroupResult> Comparer { get; set; }
    }

    public class DataSource
    {
        private IEnumerable _source;
        private Predicate<object> _filter;

        public DataSource()
        {
            SortDescriptors.CollectionChanged += (s, e) => Refresh();
            GroupDescriptors.CollectionChanged += (s, e) => Refresh();
        }

        /// <summary>
        /// With AllowDataShaping a change to any item's property shapes the list again.
        /// </summary>
        public LiveUpdateMode LiveDataUpdateMode { get; set; }

        public ObservableCollection<SortDescriptor> SortDescriptors { get; } = new ObservableCollection<SortDescriptor>();

        public ObservableCollection<GroupDescriptor> GroupDescriptors { get; } = new ObservableCollection<GroupDescriptor>();

        /// <summary>
        /// Takes effect at the next RefreshFilter.
        /// </summary>
        public Predicate<object> Filter { get => _filter; set => _filter = value; }

        /// <summary>
        /// The items, filtered and sorted, when there is no grouping.
        /// </summary>
        public IReadOnlyList<object> DisplayItems { get; private set; } = new object[0];

        /// <summary>
        /// The groups, in order, when a GroupDescriptor is set.
        /// </summary>
        public IReadOnlyList<GroupResult> Groups { get; private set; } = new GroupResult[0];

        /// <summary>
        /// Raised when DisplayItems or Groups have changed order or membership.
        /// </summary>
        public event EventHandler DisplayItemsChanged;

        public IEnumerable Source
        {
            get => _source;
            set
            {
                if (_source is INotifyCollectionChanged oldCollection)
                {
                    oldCollection.CollectionChanged -= Source_CollectionChanged;
                }
                Watch(_source, false);
                _source = value;
                if (_source is INotifyCollectionChanged newCollection)
                {
                    newCollection.CollectionChanged += Source_CollectionChanged;
                }
                Watch(_source, true);
                Refresh();
            }
        }

        public void RefreshFilter()
        {
            Refresh();
        }

        private void Source_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Watch(e.OldItems, false);
            Watch(e.NewItems, true);
            Refresh();
        }

        private void Watch(IEnumerable items, bool watch)
        {
            if (items == null)
                return;

            foreach (var item in items.OfType<INotifyPropertyChanged>())
            {
                item.PropertyChanged -= Item_PropertyChanged;
                if (watch)
                {
                    item.PropertyChanged += Item_PropertyChanged;
                }
            }
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (LiveDataUpdateMode == LiveUpdateMode.AllowDataShaping)
            {
                Refresh();
            }
        }

        private void Refresh()
        {
            IEnumerable<object> items = (_source ?? new object[0]).Cast<object>();
            if (_filter != null)
            {
                items = items.Where(x => _filter(x));
            }

            IOrderedEnumerable<object> sorted = null;
            foreach (var sort in SortDescriptors)
            {
                Func<object, object> key = x => ReadProperty(x, sort.PropertyName);
                bool descending = sort.Direction == ListSortDirection.Descending;
                sorted = sorted == null
                    ? (descending ? items.OrderByDescending(key, Comparer<object>.Default) : items.OrderBy(key, Comparer<object>.Default))
                    : (descending ? sorted.ThenByDescending(key, Comparer<object>.Default) : sorted.ThenBy(key, Comparer<object>.Default));
            }
            var displayItems = (sorted ?? items).ToList();

            var groups = new List<GroupResult>();
            // Only the first GroupDescriptor is applied, while Syncfusion's DataSource nests a
            // further level of groups for each added descriptor.
            var grouping = GroupDescriptors.FirstOrDefault();
            if (grouping != null)
            {
                groups = displayItems
                    .GroupBy(x => ReadProperty(x, grouping.PropertyName))
                    .Select(g => new GroupResult(g.Key, g.ToList()))
                    .ToList();
                groups.Sort(grouping.Comparer ?? Comparer<GroupResult>.Create((x, y) => Comparer<object>.Default.Compare(x.Key, y.Key)));
            }

            bool changed = !displayItems.SequenceEqual(DisplayItems)
                || groups.Count != Groups.Count
                || groups.Zip(Groups, (x, y) => Equals(x.Key, y.Key) && x.Items.SequenceEqual(y.Items)).Any(same => !same);
            DisplayItems = displayItems;
            Groups = groups;
            if (changed)
            {
                DisplayItemsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private static object ReadProperty(object item, string propertyName)
        {
            return item?.GetType().GetProperty(propertyName)?.GetValue(item);
        }
    }
}
