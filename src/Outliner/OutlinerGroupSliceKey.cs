using System;

namespace ObjectManager.Outliner;

/// <summary>
/// One group's slice on one layer; equal when both ids are equal, so it can key dictionaries.
/// </summary>
internal readonly record struct OutlinerGroupSliceKey(Guid GroupId, Guid LayerId);
