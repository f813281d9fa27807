/*
 * Serializes the outliner workspace state to and from a Rhino binary archive as a versioned,
 * positional record. The record holds a format version and an initialized flag, then, only when
 * initialized, a fixed sequence of flags, counts, search text, expansion maps, filter enums, id
 * sets and an isolation block. Read must consume the fields in exactly the order Write emits them,
 * because nothing in the stream names a field. Collections are written sorted, so equal contents
 * give equal bytes. On read, empty GUIDs and undefined enum values are filtered out, and
 * out-of-range counts are rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObjectManager.Outliner
{
  internal static class OutlinerWorkspaceCodec
  {
    /// <summary>
    /// Write always emits the version 3 layout, while Read accepts versions 1 through this value,
    /// so raising it requires a matching version branch at the end of Read.
    /// </summary>
    const int FormatVersion = 3;
    /// <summary>
    /// Upper bound ReadCount accepts for any collection length; a larger or negative count throws
    /// instead of driving a huge read loop.
    /// </summary>
    const int MaxEntryCount = 1000000;

    public static void Write(Rhino.FileIO.BinaryArchiveWriter archive, OutlinerWorkspaceState state)
    {
      // A null state is written as an uninitialized one: just the version and a false flag.
      state = state ?? new OutlinerWorkspaceState();
      archive.WriteInt(FormatVersion);
      archive.WriteBool(state.Initialized);
      // Uninitialized states stop after the flag, and Read mirrors this by returning right after
      // reading it.
      if (!state.Initialized) return;

      archive.WriteBool(state.WasFullyLoaded);
      // Negative counts are clamped to 0 here and again on read.
      archive.WriteInt(Math.Max(0, state.LastObjectCount));
      archive.WriteInt(Math.Max(0, state.LastProjectedRowCount));
      archive.WriteString(state.SearchText ?? string.Empty);
      WriteGuidBoolDictionary(archive, state.LayerExpansion);
      WriteGroupBoolDictionary(archive, state.GroupExpansion);
      WriteGuidBoolDictionary(archive, state.HistoryExpansion);

      archive.WriteInt((int)state.LayerScope);
      archive.WriteInt((int)state.LayerVisibility);
      archive.WriteInt((int)state.LayerLock);
      archive.WriteInt((int)state.LayerOccupancy);
      WriteGuids(archive, state.FilterLayerIds);
      WriteEnums(archive, state.ObjectTypes);
      archive.WriteBool(state.FavoritesOnly);
      WriteGuids(archive, state.SelectedObjectIds);
      WriteGuids(archive, state.SelectedLayerIds);
      WriteIsolation(archive, null);
      archive.WriteBool(state.CompactHistory);
      archive.WriteBool(state.SelectedObjectsOnly);
      archive.WriteBool(state.UserNamedOnly);
      archive.WriteInt((int)state.DisplayMode);
    }

    /// <summary>
    /// Throws InvalidOperationException for an unknown version or an invalid collection count;
    /// errors raised by the archive reader itself are not caught here.
    /// </summary>
    public static OutlinerWorkspaceState Read(Rhino.FileIO.BinaryArchiveReader archive)
    {
      var version = archive.ReadInt();
      if (version < 1 || version > FormatVersion)
        throw new InvalidOperationException("Unsupported Object Outliner workspace format.");

      var state = new OutlinerWorkspaceState { Initialized = archive.ReadBool() };
      if (!state.Initialized) return state;

      state.WasFullyLoaded = archive.ReadBool();
      state.LastObjectCount = Math.Max(0, archive.ReadInt());
      state.LastProjectedRowCount = Math.Max(0, archive.ReadInt());
      state.SearchText = archive.ReadString() ?? string.Empty;
      // The collection readers add into the collections the fresh state already holds rather than
      // assigning new ones.
      ReadGuidBoolDictionary(archive, state.LayerExpansion);
      ReadGroupBoolDictionary(archive, state.GroupExpansion);
      ReadGuidBoolDictionary(archive, state.HistoryExpansion);

      state.LayerScope = ReadEnum<OutlinerLayerScopeMode>(archive);
      state.LayerVisibility = ReadEnum<OutlinerLayerVisibilityFilter>(archive);
      state.LayerLock = ReadEnum<OutlinerLockFilter>(archive);
      state.LayerOccupancy = ReadEnum<OutlinerLayerOccupancyFilter>(archive);
      ReadGuids(archive, state.FilterLayerIds);
      ReadEnums(archive, state.ObjectTypes);
      state.FavoritesOnly = archive.ReadBool();
      ReadGuids(archive, state.SelectedObjectIds);
      ReadGuids(archive, state.SelectedLayerIds);
      state.Isolation = ReadIsolation(archive);
      // Fields are appended by version. A version 1 archive ends before CompactHistory, which then
      // defaults to true; a version 2 archive ends after it, so the three fields below keep the
      // new state's defaults.
      state.CompactHistory = version >= 2 ? archive.ReadBool() : true;
      if (version >= 3)
      {
        state.SelectedObjectsOnly = archive.ReadBool();
        state.UserNamedOnly = archive.ReadBool();
        state.DisplayMode = ReadEnum<OutlinerDisplayMode>(archive);
      }
      return state;
    }

    /// <summary>
    /// Entries are sorted by key so equal dictionaries produce equal bytes; empty keys are still
    /// written here, but ReadGuidBoolDictionary drops them.
    /// </summary>
    static void WriteGuidBoolDictionary(
      Rhino.FileIO.BinaryArchiveWriter archive,
      IDictionary<Guid, bool> values)
    {
      archive.WriteInt(values.Count);
      foreach (var item in values.OrderBy(item => item.Key))
      {
        archive.WriteGuid(item.Key);
        archive.WriteBool(item.Value);
      }
    }

    static void ReadGuidBoolDictionary(
      Rhino.FileIO.BinaryArchiveReader archive,
      IDictionary<Guid, bool> destination)
    {
      var count = ReadCount(archive);
      for (var i = 0; i < count; i++)
      {
        var key = archive.ReadGuid();
        var value = archive.ReadBool();
        // Indexer assignment means a repeated key keeps its last value instead of throwing.
        if (key != Guid.Empty) destination[key] = value;
      }
    }

    static void WriteGroupBoolDictionary(
      Rhino.FileIO.BinaryArchiveWriter archive,
      IDictionary<OutlinerGroupSliceKey, bool> values)
    {
      archive.WriteInt(values.Count);
      // Sorted by group id, then by layer id, for deterministic output.
      foreach (var item in values.OrderBy(item => item.Key.GroupId).ThenBy(item => item.Key.LayerId))
      {
        archive.WriteGuid(item.Key.GroupId);
        archive.WriteGuid(item.Key.LayerId);
        archive.WriteBool(item.Value);
      }
    }

    static void ReadGroupBoolDictionary(
      Rhino.FileIO.BinaryArchiveReader archive,
      IDictionary<OutlinerGroupSliceKey, bool> destination)
    {
      var count = ReadCount(archive);
      for (var i = 0; i < count; i++)
      {
        var groupId = archive.ReadGuid();
        var layerId = archive.ReadGuid();
        var value = archive.ReadBool();
        // An entry is kept only when both ids are non-empty.
        if (groupId != Guid.Empty && layerId != Guid.Empty)
          destination[new OutlinerGroupSliceKey(groupId, layerId)] = value;
      }
    }

    static void WriteGuids(
      Rhino.FileIO.BinaryArchiveWriter archive,
      IEnumerable<Guid> values)
    {
      // Collapses duplicates and treats a null sequence as empty, then removes the empty GUID so
      // the written count matches the ids that follow; for example {a, a, Empty} writes count 1,
      // then a.
      var distinct = new HashSet<Guid>(values ?? Enumerable.Empty<Guid>());
      distinct.Remove(Guid.Empty);
      archive.WriteInt(distinct.Count);
      foreach (var value in distinct.OrderBy(value => value)) archive.WriteGuid(value);
    }

    static void ReadGuids(Rhino.FileIO.BinaryArchiveReader archive, ISet<Guid> destination)
    {
      var count = ReadCount(archive);
      for (var i = 0; i < count; i++)
      {
        var value = archive.ReadGuid();
        if (value != Guid.Empty) destination.Add(value);
      }
    }

    static void WriteEnums(
      Rhino.FileIO.BinaryArchiveWriter archive,
      IEnumerable<OutlinerIconKind> values)
    {
      // Duplicates collapse, and values are written in ascending numeric order.
      var distinct = new HashSet<OutlinerIconKind>(values ?? Enumerable.Empty<OutlinerIconKind>());
      archive.WriteInt(distinct.Count);
      foreach (var value in distinct.OrderBy(item => (int)item)) archive.WriteInt((int)value);
    }

    static void ReadEnums(
      Rhino.FileIO.BinaryArchiveReader archive,
      ISet<OutlinerIconKind> destination)
    {
      var count = ReadCount(archive);
      for (var i = 0; i < count; i++)
      {
        var raw = archive.ReadInt();
        // Undefined numeric values are skipped, so stored kinds the enum no longer defines drop
        // out instead of becoming invalid members.
        if (Enum.IsDefined(typeof(OutlinerIconKind), raw)) destination.Add((OutlinerIconKind)raw);
      }
    }

    /// <summary>
    /// Writes a single false flag when there is no active isolation; otherwise it writes the mode,
    /// the target kind and three id sets, in the order ReadIsolation reads them.
    /// </summary>
    static void WriteIsolation(
      Rhino.FileIO.BinaryArchiveWriter archive,
      OutlinerIsolateSnapshot isolation)
    {
      var active = isolation != null && isolation.IsActive;
      archive.WriteBool(active);
      if (!active) return;
      archive.WriteInt((int)isolation.Mode);
      archive.WriteInt((int)isolation.TargetKind);
      WriteGuids(archive, isolation.TargetNodeIds);
      WriteGuids(archive, isolation.TargetObjectIds);
      WriteGuids(archive, isolation.SuppressedObjectIds);
    }

    static OutlinerIsolateSnapshot ReadIsolation(Rhino.FileIO.BinaryArchiveReader archive)
    {
      if (!archive.ReadBool()) return null;
      var mode = ReadEnum<OutlinerIsolationMode>(archive);
      var target = ReadEnum<OutlinerIsolateTargetKind>(archive);
      var nodes = new HashSet<Guid>();
      var objects = new HashSet<Guid>();
      var suppressed = new HashSet<Guid>();
      ReadGuids(archive, nodes);
      ReadGuids(archive, objects);
      ReadGuids(archive, suppressed);
      var isolation = new OutlinerIsolateSnapshot(mode, target, nodes, objects, suppressed);
      // A snapshot that reconstructs as inactive is treated the same as no isolation.
      return isolation.IsActive ? isolation : null;
    }

    static T ReadEnum<T>(Rhino.FileIO.BinaryArchiveReader archive) where T : struct
    {
      var raw = archive.ReadInt();
      // An undefined value falls back to default(T), the enum's zero value, instead of failing the
      // read; for example, a stored 99 for an enum defining only 0 to 2 yields 0.
      return Enum.IsDefined(typeof(T), raw) ? (T)Enum.ToObject(typeof(T), raw) : default(T);
    }

    static int ReadCount(Rhino.FileIO.BinaryArchiveReader archive)
    {
      var count = archive.ReadInt();
      if (count < 0 || count > MaxEntryCount)
        throw new InvalidOperationException("Invalid Object Outliner workspace entry count.");
      return count;
    }
  }
}
