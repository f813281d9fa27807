using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;

namespace ObjectManager.Outliner;

/// <summary>
/// ActualObjectIds is the document selection read back afterwards, not the request.
/// </summary>
internal sealed class OutlinerSelectionResult
{
    public bool Changed { get; set; }
    public bool FullyApplied { get; set; }
    public ISet<Guid> ActualObjectIds { get; set; } = new HashSet<Guid>();
}

/// <summary>
/// Rhino's document selection is the single source of truth.  This class mutates only
/// <see cref="RhinoObject.Select(bool)"/> and deliberately exposes no second
/// selected-state collection.
/// </summary>
internal sealed class OutlinerSelectionController
{
    /// <summary>
    /// Purely reads the current document's selected IDs.  Enumeration is semantically
    /// read-only: the selected objects are not selected, deselected, deleted, or
    /// otherwise mutated as a side effect.
    /// </summary>
    public ISet<Guid> Read(RhinoDoc doc)
    {
        if (doc is null)
        {
            return new HashSet<Guid>();
        }
        // Lights, grips and deleted objects are left out, so they never take part in the
        // comparisons in Apply.
        return new HashSet<Guid>(doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false)
            .Where(item => item is not null && !item.IsDeleted)
            .Select(item => item.Id));
    }

    public IList<Guid> GetSelectableIds(RhinoDoc doc, IEnumerable<Guid> objectIds)
    {
        if (doc is null)
        {
            return new List<Guid>();
        }
        return (objectIds ?? Enumerable.Empty<Guid>())
            .Where(id => id != Guid.Empty)
            .Distinct()
            .Where(id => IsSelectable(doc.Objects.FindId(id)))
            .ToList();
    }

    public OutlinerSelectionResult Apply(RhinoDoc doc, IEnumerable<Guid> objectIds)
    {
        var desired = new HashSet<Guid>((objectIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty));
        var before = Read(doc);
        // All or nothing: one missing or unselectable id leaves the selection untouched and
        // reports FullyApplied false.
        if (doc is null || desired.Any(id => !IsSelectable(doc.Objects.FindId(id))))
        {
            return new OutlinerSelectionResult { Changed = false, FullyApplied = false, ActualObjectIds = before };
        }
        // An empty request with nothing selected counts as fully applied and changes nothing.
        if (before.SetEquals(desired))
        {
            return new OutlinerSelectionResult { Changed = false, FullyApplied = true, ActualObjectIds = before };
        }

        // Deselect exclusions before selecting additions so transient Rhino flags cannot
        // mask the exclusive Single-mode state requested by Object Outliner.
        foreach (var id in before.Where(id => !desired.Contains(id)))
        {
            doc.Objects.FindId(id)?.Select(false);
        }
        foreach (var id in desired.Where(id => !before.Contains(id)))
        {
            doc.Objects.FindId(id)?.Select(true);
        }

        // Read back from the document, because Select calls may not take effect.
        var actual = Read(doc);
        return new OutlinerSelectionResult
        {
            Changed = !before.SetEquals(actual),
            FullyApplied = actual.SetEquals(desired),
            ActualObjectIds = actual
        };
    }

    /// <summary>
    /// Takes a nullable object; null, deleted and reference objects are never selectable.
    /// </summary>
    public static bool IsSelectable(RhinoObject rhinoObject)
    {
        return rhinoObject is not null
            && !rhinoObject.IsDeleted
            && !rhinoObject.IsReference
            && rhinoObject.IsSelectable(true, false, false, false);
    }
}
