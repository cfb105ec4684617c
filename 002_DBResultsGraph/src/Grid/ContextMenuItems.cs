/*
 * Context menu choices for the grid: add to or remove from the current or a new graph, singly or
 * in bulk, plus composite variables and deletion.
 */
namespace DBResultsGraph.Grid
{
    internal enum ContextMenuItems
    {
        AddToCurrentGraph,
        AddNewGraph,
        RemoveFromCurrentGraph,
        AddMultipleCurrent,       
        AddMultipleNew,
        RemoveMultiple,
        AddCompositeVariable,
        DeleteSelectedVariables
    }
}
