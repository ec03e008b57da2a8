/*
 * Keeps a bindable list of SharelistEntry objects in which each HashId appears once, backed by a
 * HashSet for membership and a Dictionary for lookup by id. Single-item changes go through the
 * overridden Collection hooks, which update both indexes under one lock alongside the list.
 * AddRange writes to the inner list directly under the same lock, inside BeginUpdate/EndUpdate, so
 * change events are held back and a single Reset follows. Null or duplicate items are dropped
 * without an exception.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace SDBEditor.Handlers
{
    /// <summary>
    /// Thread-safe collection that supports batch operations with a single UI notification
    /// Prevents UI freezing when loading large datasets
    /// </summary>
    public class UniqueSharelistCollection : ObservableCollection<SharelistEntry>
    {
        /// <summary>
        /// Together with the lookup below, this is kept in step with the list's contents by each
        /// mutating path in this class.
        /// </summary>
        private readonly HashSet<uint> _hashIds = new HashSet<uint>();
        private readonly Dictionary<uint, SharelistEntry> _hashLookup = new Dictionary<uint, SharelistEntry>();
        private readonly object _lock = new object();
        /// <summary>
        /// This is a single flag, not a counter, so BeginUpdate calls do not nest and the first
        /// EndUpdate turns events back on.
        /// </summary>
        private bool _suppressNotification;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // While suppressed, events are dropped, not queued, so bound views only learn of the
            // changes through the Reset that EndUpdate raises.
            if (!_suppressNotification)
                base.OnCollectionChanged(e);
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (!_suppressNotification)
                base.OnPropertyChanged(e);
        }

        public void BeginUpdate() => _suppressNotification = true;

        public void EndUpdate()
        {
            _suppressNotification = false;
            // Raises the same Count and indexer notices the base class uses, then a Reset so bound
            // views re-read the whole list; this happens even when nothing was added.
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Reset));
        }

        public int AddRange(IEnumerable<SharelistEntry> items)
        {
            // Skips nulls and ids already present, including repeats within the same batch,
            // because the set is updated per item. For example, ids 5, 5, 7 on an empty list add
            // two items and return 2.
            int added = 0;
            BeginUpdate();
            try
            {
                lock (_lock)
                {
                    foreach (var item in items)
                    {
                        if (item != null && !_hashIds.Contains(item.HashId))
                        {
                            _hashIds.Add(item.HashId);
                            _hashLookup[item.HashId] = item;
                            // Adding to Items bypasses InsertItem, so the checks above are the
                            // only duplicate guard here, and no per-item event is raised.
                            Items.Add(item);
                            added++;
                        }
                    }
                }
            }
            finally
            {
                // Runs in finally so events come back on even if enumerating the items throws.
                EndUpdate();
            }
            return added;
        }

        public bool TryAdd(SharelistEntry item)
        {
            if (item == null) return false;
            // InsertItem takes this lock again on the same thread, which C# lock allows, and
            // repeats the duplicate check.
            lock (_lock)
            {
                if (_hashIds.Contains(item.HashId)) return false;
                Add(item);
                return true;
            }
        }

        protected override void InsertItem(int index, SharelistEntry item)
        {
            // Null or duplicate items are ignored without an event, so the base Add can silently
            // do nothing; TryAdd reports that case.
            if (item != null)
            {
                lock (_lock)
                {
                    if (!_hashIds.Contains(item.HashId))
                    {
                        _hashIds.Add(item.HashId);
                        _hashLookup[item.HashId] = item;
                        base.InsertItem(index, item);
                    }
                }
            }
        }

        protected override void RemoveItem(int index)
        {
            lock (_lock)
            {
                // An out-of-range index skips the index cleanup and is passed on to
                // base.RemoveItem, which throws for it.
                if (index >= 0 && index < Count)
                {
                    var item = this[index];
                    _hashIds.Remove(item.HashId);
                    _hashLookup.Remove(item.HashId);
                }
                base.RemoveItem(index);
            }
        }

        protected override void ClearItems()
        {
            lock (_lock)
            {
                _hashIds.Clear();
                _hashLookup.Clear();
                base.ClearItems();
            }
        }

        protected override void SetItem(int index, SharelistEntry item)
        {
            if (item != null)
            {
                lock (_lock)
                {
                    // Removing the old id first lets an item with the same HashId replace the one
                    // at its own index.
                    if (index >= 0 && index < Count)
                    {
                        var oldItem = this[index];
                        _hashIds.Remove(oldItem.HashId);
                        _hashLookup.Remove(oldItem.HashId);
                    }
                    // If the new HashId belongs to a different item, the replace is skipped and the
                    // old item's ID goes back into the set and lookup.
                    if (!_hashIds.Contains(item.HashId))
                    {
                        _hashIds.Add(item.HashId);
                        _hashLookup[item.HashId] = item;
                        base.SetItem(index, item);
                    }
                    else if (index >= 0 && index < Count)
                    {
                        _hashIds.Add(this[index].HashId);
                        _hashLookup[this[index].HashId] = this[index];
                    }
                }
            }
        }

        public bool ContainsHashId(uint hashId)
        {
            // Answers from the HashSet alone, without scanning the list.
            lock (_lock) { return _hashIds.Contains(hashId); }
        }

        public SharelistEntry GetByHashId(uint hashId)
        {
            lock (_lock)
            {
                // Leaves item null when the id is absent, so callers get null rather than an
                // exception.
                _hashLookup.TryGetValue(hashId, out var item);
                return item;
            }
        }

        public List<SharelistEntry> GetByHashIds(IEnumerable<uint> hashIds)
        {
            lock (_lock)
            {
                // Unknown ids are skipped, so the result can be shorter than the input; it follows
                // the input order and repeats an entry if its id is given twice.
                var result = new List<SharelistEntry>();
                foreach (var hashId in hashIds)
                {
                    if (_hashLookup.TryGetValue(hashId, out var item))
                        result.Add(item);
                }
                return result;
            }
        }
    }
}
