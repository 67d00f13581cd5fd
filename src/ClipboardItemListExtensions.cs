namespace PeldaTec;

public static class ClipboardItemListExtensions
{
    /// <summary>
    /// The item's position in the list, matched by id, or -1 when it is no longer there.
    /// </summary>
    public static int ToListIndex(this IReadOnlyList<ClipboardItem> items, ClipboardItem item)
    {
        for (int index = 0; index < items.Count; index++)
        {
            if (items[index].Id == item.Id)
            {
                return index;
            }
        }

        return -1;
    }
}
