/*
 * Computes a new group order after a move: the moved ids are taken out and reinserted as one block
 * before or after a target, keeping their relative order from the current list.
 */
namespace ObjectManager.Outliner
{
    internal static class GroupOrderPlanner
    {
        public static IList<Guid> MoveBeforeOrAfter(
            IEnumerable<Guid> currentOrder,
            IEnumerable<Guid> movedIds,
            Guid targetId,
            bool after)
        {
            List<Guid> working = (currentOrder ?? Enumerable.Empty<Guid>())
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();
            // Moved ids not present in the cleaned current order are ignored.
            HashSet<Guid> movedSet = new((movedIds ?? Enumerable.Empty<Guid>())
                .Where(working.Contains));
            // Moving an item relative to itself, or to a target absent from currentOrder, is
            // rejected; the cleaned list is returned unchanged.
            if (movedSet.Count == 0 ||
                targetId == Guid.Empty ||
                movedSet.Contains(targetId) ||
                !working.Contains(targetId))
            {
                return working;
            }

            // Example: current [A, B, C, D], moved {D, B}, target A gives movedInOrder [B, D] and
            // remaining [A, C], so the result is [B, D, A, C], or [A, B, D, C] when after is true.
            List<Guid> movedInOrder = working.Where(movedSet.Contains).ToList();
            working.RemoveAll(movedSet.Contains);
            int insertAt = working.IndexOf(targetId);
            if (after)
                insertAt++;
            working.InsertRange(insertAt, movedInOrder);
            return working;
        }
    }
}
