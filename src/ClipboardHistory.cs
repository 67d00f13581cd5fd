/*
 * Keeps one channel's clipboard history in memory, newest at the head, together with a selection
 * cursor, and writes changes through to ClipboardHistoryStore under ChannelIndex.
 * TryAddFromClipboard captures the clipboard, drops a repeat of the newest entry, evicts the tail
 * when at capacity, then prepends the new item and saves both the item and the id order.
 * Navigation methods move CurrentHistoryIndex and CurrentClipboardItem together. Removal paths
 * delete the item's stored files, dispose it and then resync the selection, either directly or
 * through EnsureCurrentItem. ChannelIndex must be set before LoadFromStore or any persist call,
 * because every store call is keyed by it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeldaTec
{
    /// <summary>
    /// One tab's history, newest first. CurrentHistoryIndex is the position of CurrentClipboardItem
    /// in the list and is kept in step on every change.
    /// </summary>
    public class ClipboardHistory
    {
        /// <summary>
        /// Default capacity for a new history, used as the initial MaximumHistoryCount.
        /// </summary>
        public const int VisibleItemLimit = 5;

        /// <summary>
        /// Zero-based position from the head, where 0 is the newest item; outside writers must keep
        /// it matched to CurrentClipboardItem themselves.
        /// </summary>
        public int CurrentHistoryIndex { get; set; }
        /// <summary>
        /// The setter stores any value as given; only SetMaximumHistoryCount clamps it.
        /// </summary>
        public int MaximumHistoryCount { get; set; } = VisibleItemLimit;
        public int ChannelIndex { get; set; }

        /// <summary>
        /// The head is the newest item and the tail the oldest; indexed access goes through
        /// ElementAt, which walks from the head.
        /// </summary>
        private LinkedList<ClipboardItem> ClipboardItems = new LinkedList<ClipboardItem>();
        /// <summary>
        /// Starts as an empty placeholder and is replaced by a fresh empty one when the list
        /// empties or the selected item is removed.
        /// </summary>
        public ClipboardItem CurrentClipboardItem { get; set; } = new ClipboardItem();

        public int Count => ClipboardItems.Count;

        /// <summary>
        /// Needs both a non-empty list and a selected item with formats, so an empty placeholder
        /// selection reports false.
        /// </summary>
        public bool CanPaste => ClipboardItems.Count > 0 && CurrentClipboardItem.Formats.Count > 0;

        public void SetCurrentClipboardItem()
        {
            TryAddFromClipboard();
        }

        /// <summary>
        /// Returns true only when a new item was prepended; an empty capture returns false, and a
        /// repeat of the newest entry returns false and reselects that entry.
        /// </summary>
        public bool TryAddFromClipboard()
        {
            ClipboardItem captured = ClipboardItem.FromClipboard();
            if (captured.IsEmpty)
            {
                return false;
            }

            // Only the head is compared, so content equal to an older entry is added again at the
            // top.
            if (ClipboardItems.Count > 0 && ClipboardItems.First.Value.HasSameContent(captured))
            {
                // The repeated capture is not kept, so it is disposed here.
                captured.Dispose();
                CurrentHistoryIndex = 0;
                CurrentClipboardItem = ClipboardItems.First.Value;
                return false;
            }

            // Evicts before adding so a full list stays at the limit: with limit 5 and 5 items,
            // the tail goes and the list is back to 5 after the insert. A list already over the
            // limit loses only one item here; TrimToMaximumHistory brings it fully down.
            if (ClipboardItems.Count >= MaximumHistoryCount)
            {
                RemoveOldest();
            }

            captured.PreparePreviewStorage();

            ClipboardItems.AddFirst(captured);
            CurrentHistoryIndex = 0;
            CurrentClipboardItem = captured;
            // Writes the item file, then the order index; store failures are swallowed inside.
            PersistNewItem(captured);
            return true;
        }

        public ClipboardItem GetCurrentClipboardItem()
        {
            return CurrentClipboardItem;
        }

        public IReadOnlyList<ClipboardItem> GetItems()
        {
            // ToList returns a snapshot, so later changes to the history don't show up in the
            // returned list.
            return ClipboardItems.ToList();
        }

        /// <summary>
        /// Clamps to 1..1000, so 0 becomes 1 and 5000 becomes 1000. No items are removed here;
        /// TrimToMaximumHistory enforces a lowered limit.
        /// </summary>
        public void SetMaximumHistoryCount(int maximumHistoryCount)
        {
            if (maximumHistoryCount < 1)
            {
                maximumHistoryCount = 1;
            }
            else if (maximumHistoryCount > 1000)
            {
                maximumHistoryCount = 1000;
            }

            MaximumHistoryCount = maximumHistoryCount;
        }

        /// <summary>
        /// Returns true when at least one item was removed; zero or negative days turns expiry off
        /// and returns false.
        /// </summary>
        public bool RemoveItemsOlderThanDays(int days)
        {
            if (days <= 0)
            {
                return false;
            }

            // Days count as 24-hour spans compared in local time, so days = 2 removes items
            // captured 48 hours or more ago.
            TimeSpan maxAge = TimeSpan.FromHours(24.0 * days);
            DateTime now = DateTime.Now;

            // Ids are gathered first because removing nodes while enumerating the linked list
            // would invalidate the enumerator.
            List<Guid> expiredIds = new List<Guid>();
            foreach (ClipboardItem item in ClipboardItems)
            {
                if (GetItemAge(item, now) >= maxAge)
                {
                    expiredIds.Add(item.Id);
                }
            }

            if (expiredIds.Count == 0)
            {
                return false;
            }

            foreach (Guid id in expiredIds)
            {
                RemoveItemById(id);
            }

            // Removals may clear the selection or shift its position, so the index is recomputed
            // from the items that remain.
            EnsureCurrentItem();
            return true;
        }

        /// <summary>
        /// Drops tail items until Count equals the limit; for example, 8 items with limit 5 loses
        /// the three oldest.
        /// </summary>
        public bool TrimToMaximumHistory()
        {
            if (ClipboardItems.Count <= MaximumHistoryCount)
            {
                return false;
            }

            while (ClipboardItems.Count > MaximumHistoryCount)
            {
                RemoveOldest();
            }

            EnsureCurrentItem();
            return true;
        }

        /// <summary>
        /// Clears memory only; the store files are left in place, unlike DeleteItem.
        /// </summary>
        public void Clear()
        {
            foreach (ClipboardItem item in ClipboardItems)
            {
                item.Dispose();
            }

            ClipboardItems.Clear();
            CurrentHistoryIndex = 0;
            CurrentClipboardItem = new ClipboardItem();
        }

        /// <summary>
        /// Called by the store during loading: disposes the current items and adopts the given
        /// ones, with the first element becoming the newest. Nothing is persisted here.
        /// </summary>
        public void ReplaceItems(IEnumerable<ClipboardItem> items)
        {
            foreach (ClipboardItem item in ClipboardItems)
            {
                item.Dispose();
            }

            ClipboardItems.Clear();
            // Reversing before prepending keeps the input order: [A, B, C] ends up with A at the
            // head and C at the tail.
            foreach (ClipboardItem item in items.Reverse())
            {
                ClipboardItems.AddFirst(item);
            }

            if (ClipboardItems.Count == 0)
            {
                CurrentHistoryIndex = 0;
                CurrentClipboardItem = new ClipboardItem();
            }
            else
            {
                CurrentHistoryIndex = 0;
                CurrentClipboardItem = ClipboardItems.First.Value;
            }
        }

        public void LoadFromStore()
        {
            // The store migrates legacy files when needed and calls ReplaceItems; a missing or
            // empty index leaves the history unchanged.
            ClipboardHistoryStore.LoadInto(this, ChannelIndex);
        }

        public void Persist()
        {
            try
            {
                // Rewrites only the id order and leaves item files untouched, which covers
                // reorders and deletions. Failures are swallowed.
                ClipboardHistoryStore.SaveOrder(ChannelIndex, GetOrderedItemIds());
            }
            catch
            {
            }
        }

        public void PersistNewItem(ClipboardItem item)
        {
            try
            {
                ClipboardHistoryStore.SaveItem(ChannelIndex, item);
                ClipboardHistoryStore.SaveOrder(ChannelIndex, GetOrderedItemIds());
            }
            catch
            {
            }
        }

        private List<Guid> GetOrderedItemIds()
        {
            return ClipboardItems.Select(entry => entry.Id).ToList();
        }

        public void SelectNewest()
        {
            if (ClipboardItems.Count == 0)
            {
                return;
            }

            CurrentHistoryIndex = 0;
            CurrentClipboardItem = ClipboardItems.ElementAt(0);
        }

        public void CycleNext()
        {
            if (ClipboardItems.Count == 0)
            {
                return;
            }

            // Wraps around: with 3 items, index 2 moves to 0.
            CurrentHistoryIndex = (CurrentHistoryIndex + 1) % ClipboardItems.Count;
            CurrentClipboardItem = ClipboardItems.ElementAt(CurrentHistoryIndex);
        }

        public void CyclePrevious()
        {
            if (ClipboardItems.Count == 0)
            {
                return;
            }

            // Adding Count keeps the left operand non-negative: index 0 with 3 items gives (0 - 1
            // + 3) % 3 = 2, not -1.
            CurrentHistoryIndex = (CurrentHistoryIndex - 1 + ClipboardItems.Count) % ClipboardItems.Count;
            CurrentClipboardItem = ClipboardItems.ElementAt(CurrentHistoryIndex);
        }

        public void SetCurrentClipboardItemByIndex(int index)
        {
            // Out-of-range indexes are ignored, and the selection stays as it was.
            if (index < 0 || index >= ClipboardItems.Count)
            {
                return;
            }

            CurrentHistoryIndex = index;
            CurrentClipboardItem = ClipboardItems.ElementAt(index);
        }

        /// <summary>
        /// Moves the matching node to the head, selects it and saves the new order; returns false
        /// if the id is absent.
        /// </summary>
        public bool MakeActiveAndMoveToTop(Guid itemId)
        {
            LinkedListNode<ClipboardItem> node = FindNode(itemId);
            if (node == null)
            {
                return false;
            }

            ClipboardItem item = node.Value;
            ClipboardItems.Remove(node);
            ClipboardItems.AddFirst(item);

            CurrentHistoryIndex = 0;
            CurrentClipboardItem = item;
            Persist();
            return true;
        }

        public bool DeleteItem(Guid itemId)
        {
            LinkedListNode<ClipboardItem> node = FindNode(itemId);
            if (node == null)
            {
                return false;
            }

            ClipboardItem item = node.Value;
            // Matches either the same instance or a separate instance carrying the same Id.
            bool wasCurrent = ReferenceEquals(CurrentClipboardItem, item) || CurrentClipboardItem.Id == item.Id;

            ClipboardItems.Remove(node);
            ClipboardHistoryStore.DeleteItem(ChannelIndex, item.Id);
            item.Dispose();

            if (ClipboardItems.Count == 0)
            {
                CurrentHistoryIndex = 0;
                CurrentClipboardItem = new ClipboardItem();
            }
            else if (wasCurrent)
            {
                // Deleting the selected item moves the selection to the newest entry.
                CurrentHistoryIndex = 0;
                CurrentClipboardItem = ClipboardItems.First.Value;
            }
            else
            {
                // The selection is kept, but its position may have shifted, so it is found again
                // by id: current at index 3 with index 1 deleted ends at 2.
                int index = 0;
                foreach (ClipboardItem entry in ClipboardItems)
                {
                    if (entry.Id == CurrentClipboardItem.Id)
                    {
                        CurrentHistoryIndex = index;
                        break;
                    }

                    index++;
                }
            }

            Persist();
            return true;
        }

        /// <summary>
        /// Pushes the selected item to the system clipboard; the empty placeholder is skipped and
        /// failures are ignored.
        /// </summary>
        public void UpdateClipboard()
        {
            if (CurrentClipboardItem.IsEmpty)
            {
                return;
            }

            try
            {
                CurrentClipboardItem.ApplyToClipboard();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Linear search from the head; returns the first node whose Id matches, or null.
        /// </summary>
        private LinkedListNode<ClipboardItem> FindNode(Guid itemId)
        {
            for (LinkedListNode<ClipboardItem> node = ClipboardItems.First; node != null; node = node.Next)
            {
                if (node.Value.Id == itemId)
                {
                    return node;
                }
            }

            return null;
        }

        /// <summary>
        /// Removes the tail from memory and storage and clears the selection if the tail was
        /// selected. CurrentHistoryIndex is left for callers to set: TryAddFromClipboard sets it to
        /// 0 and TrimToMaximumHistory calls EnsureCurrentItem.
        /// </summary>
        private void RemoveOldest()
        {
            ClipboardItem oldest = ClipboardItems.Last?.Value;
            if (oldest == null)
            {
                return;
            }

            ClipboardItems.RemoveLast();
            ClipboardHistoryStore.DeleteItem(ChannelIndex, oldest.Id);
            if (ReferenceEquals(CurrentClipboardItem, oldest) || CurrentClipboardItem.Id == oldest.Id)
            {
                CurrentClipboardItem = new ClipboardItem();
            }

            oldest.Dispose();
        }

        /// <summary>
        /// Like RemoveOldest, but for any node found by id; the expiry sweep resyncs the selection
        /// afterwards.
        /// </summary>
        private void RemoveItemById(Guid itemId)
        {
            LinkedListNode<ClipboardItem> node = FindNode(itemId);
            if (node == null)
            {
                return;
            }

            ClipboardItem item = node.Value;
            ClipboardItems.Remove(node);
            ClipboardHistoryStore.DeleteItem(ChannelIndex, item.Id);

            if (ReferenceEquals(CurrentClipboardItem, item) || CurrentClipboardItem.Id == item.Id)
            {
                CurrentClipboardItem = new ClipboardItem();
            }

            item.Dispose();
        }

        /// <summary>
        /// Restores the index invariant. It finds the selected item by reference or id and rebinds
        /// to the list's own instance. If the item is gone, the newest is selected, and an empty
        /// list gets a placeholder.
        /// </summary>
        private void EnsureCurrentItem()
        {
            if (ClipboardItems.Count == 0)
            {
                CurrentHistoryIndex = 0;
                CurrentClipboardItem = new ClipboardItem();
                return;
            }

            int index = 0;
            foreach (ClipboardItem item in ClipboardItems)
            {
                if (ReferenceEquals(item, CurrentClipboardItem) || item.Id == CurrentClipboardItem.Id)
                {
                    CurrentHistoryIndex = index;
                    CurrentClipboardItem = item;
                    return;
                }

                index++;
            }

            CurrentHistoryIndex = 0;
            CurrentClipboardItem = ClipboardItems.First.Value;
        }

        /// <summary>
        /// UTC timestamps are converted to local time to match DateTime.Now, while other kinds are
        /// used as stored. A timestamp at or after now counts as age zero, so it never reaches
        /// maxAge.
        /// </summary>
        private static TimeSpan GetItemAge(ClipboardItem item, DateTime now)
        {
            DateTime captured = item.CapturedAt.Kind == DateTimeKind.Utc
                ? item.CapturedAt.ToLocalTime()
                : item.CapturedAt;
            if (captured >= now)
            {
                return TimeSpan.Zero;
            }

            return now - captured;
        }
    }
}
