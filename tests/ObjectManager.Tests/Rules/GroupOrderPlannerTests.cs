/*
 * Checks MoveBeforeOrAfter, which moves a set of ids to just before or after an anchor id in a
 * group order and returns the new order.
 */
using ObjectManager.Outliner;
using Xunit;
using static ObjectManager.Tests.ModelFactory;

namespace ObjectManager.Tests;

public class GroupOrderPlannerTests
{
    private static readonly Guid A = Id(1), B = Id(2), C = Id(3), D = Id(4);

    [Fact]
    public void MovedIdsTravelAsABlockInTheirCurrentOrder()
    {
        var order = new[] { A, B, C, D };

        // D and A keep their list order A, D. Without them the order is B, C, and the block lands
        // on one side of B.
        Assert.Equal(new[] { B, A, D, C }, GroupOrderPlanner.MoveBeforeOrAfter(order, new[] { D, A }, B, after: true));
        Assert.Equal(new[] { A, D, B, C }, GroupOrderPlanner.MoveBeforeOrAfter(order, new[] { D, A }, B, after: false));
    }

    [Fact]
    public void UnknownIdsAreIgnoredAndInvalidMovesReturnTheCleanedOrder()
    {
        var order = new[] { A, Guid.Empty, B, A, C };
        var cleaned = new[] { A, B, C };

        Assert.Equal(new[] { B, C, A }, GroupOrderPlanner.MoveBeforeOrAfter(order, new[] { D, A }, C, after: true));
        // If the anchor is itself moved, no moved id is known, or the anchor is empty or unknown,
        // the result is the order with the empty id and the repeated A dropped.
        Assert.Equal(cleaned, GroupOrderPlanner.MoveBeforeOrAfter(order, new[] { A, B }, B, after: true));
        Assert.Equal(cleaned, GroupOrderPlanner.MoveBeforeOrAfter(order, new[] { D }, B, after: true));
        Assert.Equal(cleaned, GroupOrderPlanner.MoveBeforeOrAfter(order, new[] { A }, Guid.Empty, after: true));
        Assert.Equal(cleaned, GroupOrderPlanner.MoveBeforeOrAfter(order, new[] { A }, D, after: true));
    }
}
