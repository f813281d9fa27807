/*
 * Holds the node a drop is aimed at and its placement; neither can change after construction.
 */
namespace ObjectManager.Outliner;

internal sealed class OutlinerDropTarget
{
    public OutlinerDropTarget(OutlinerNodeReference targetNode, OutlinerDropPlacement placement)
    {
        TargetNode = targetNode;
        Placement = placement;
    }

    public OutlinerNodeReference TargetNode { get; }

    public OutlinerDropPlacement Placement { get; }
}
