/*
 * Decides which name the outliner shows for each Rhino object and group, and allocates new names.
 * A name can come from three places: managed fields in the object's user dictionary, the native
 * object name, or a sidecar record in the plugin's name store. The private TryResolveName ranks
 * these three sources. TryApplyManagedName writes automatic names by clearing or setting the
 * native name and then updating the sidecar. The numbering helpers gather every resolved name into
 * one case-insensitive set, and NextOperationNumber, NextNumberedName and the generic allocator
 * all avoid names in that set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;

namespace ObjectManager.Outliner
{
    /// <summary>
    /// Name fields read back from an object's user dictionary by TryGetManagedName; missing string
    /// keys come back as empty text and a missing operation number as 0.
    /// </summary>
    internal sealed class ManagedObjectName
    {
        public string Name { get; set; }
        public string Command { get; set; }
        public int OperationNumber { get; set; }
        public string Role { get; set; }
        public string LineageRoot { get; set; }
    }

    /// <summary>
    /// Result of name resolution: the shown name, the source it came from, and any command, role
    /// and lineage root recorded with it. IsUserNamed is true only for the two user kinds, and
    /// TryGetInheritableRoot relies on that.
    /// </summary>
    internal struct OutlinerResolvedName
    {
        public string Name { get; set; }
        public OutlinerResolvedNameKind Kind { get; set; }
        public string Command { get; set; }
        public string Role { get; set; }
        public string LineageRoot { get; set; }
        public bool IsUserNamed => Kind == OutlinerResolvedNameKind.UserNative ||
                                   Kind == OutlinerResolvedNameKind.UserDerivedNative;
    }

    internal static class ObjectNamingService
    {
        /// <summary>
        /// Managed fields count only when the stored schema integer equals this value; a missing
        /// key reads as 0 and the fields are ignored.
        /// </summary>
        private const int SchemaVersion = 1;
        private const string SchemaKey = "ObjectManager.Naming.Schema";
        private const string ManagedNameKey = "ObjectManager.Naming.ManagedName";
        private const string CommandKey = "ObjectManager.Naming.Command";
        private const string OperationKey = "ObjectManager.Naming.Operation";
        private const string RoleKey = "ObjectManager.Naming.Role";
        private const string LineageRootKey = "ObjectManager.Naming.LineageRoot";
        /// <summary>
        /// Together with the Copy command, this role marks an object as named by the generic copy
        /// rule; see UsesGenericCopyNaming.
        /// </summary>
        public const string GenericCopyRole = "GenericShape";

        public static bool TryGetManagedName(RhinoObject rhinoObject, out ManagedObjectName managed)
        {
            managed = null;
            if (rhinoObject == null) return false;

            ArchivableDictionary userDictionary = rhinoObject.Attributes.UserDictionary;
            if (userDictionary.GetInteger(SchemaKey, 0) != SchemaVersion) return false;

            string name = userDictionary.GetString(ManagedNameKey, string.Empty);
            if (string.IsNullOrWhiteSpace(name)) return false;
            // The dictionary data counts only while the native name still equals it exactly, case
            // included. Renaming the object any other way makes these fields stale, and they are
            // then ignored.
            if (!string.Equals(rhinoObject.Attributes.Name, name, StringComparison.Ordinal)) return false;

            managed = new ManagedObjectName
            {
                Name = name,
                Command = userDictionary.GetString(CommandKey, string.Empty),
                OperationNumber = userDictionary.GetInteger(OperationKey, 0),
                Role = userDictionary.GetString(RoleKey, string.Empty),
                LineageRoot = userDictionary.GetString(LineageRootKey, string.Empty)
            };
            return true;
        }

        /// <summary>
        /// Removes every managed-name key from the given attributes but leaves the native Name
        /// alone, so callers set Name themselves. Null attributes do nothing.
        /// </summary>
        public static void ClearManagedName(ObjectAttributes attributes)
        {
            if (attributes == null) return;

            ArchivableDictionary userDictionary = attributes.UserDictionary;
            userDictionary.Remove(SchemaKey);
            userDictionary.Remove(ManagedNameKey);
            userDictionary.Remove(CommandKey);
            userDictionary.Remove(OperationKey);
            userDictionary.Remove(RoleKey);
            userDictionary.Remove(LineageRootKey);
        }

        public static bool TryResolveName(RhinoObject rhinoObject, out OutlinerResolvedName resolved)
        {
            OutlinerNameRecord stored = null;
            // With no plugin or store, stored stays null. A null object looks up serial 0 and
            // Guid.Empty, and the shared overload then returns false.
            ObjectAliasDocumentStore store = ObjectManagerPlugin.Instance?.NameStore;
            if (store != null)
            {
                store.TryGetObject(rhinoObject?.Document?.RuntimeSerialNumber ?? 0, rhinoObject?.Id ?? Guid.Empty, out stored);
            }

            return TryResolveName(rhinoObject, stored, out resolved);
        }

        /// <summary>
        /// Does the same resolution, but finds the sidecar record in a map the caller passes in,
        /// such as the snapshot GetUsedNames takes once per pass, instead of querying the store for
        /// each object.
        /// </summary>
        public static bool TryResolveName(
            RhinoObject rhinoObject,
            IReadOnlyDictionary<Guid, OutlinerNameRecord> records,
            out OutlinerResolvedName resolved)
        {
            OutlinerNameRecord stored = null;
            records?.TryGetValue(rhinoObject?.Id ?? Guid.Empty, out stored);
            return TryResolveName(rhinoObject, stored, out resolved);
        }

        /// <summary>
        /// Ranks the sources: managed dictionary fields first, then a non-blank native name, then
        /// the sidecar record on its own. Returns false only for a null object or when none of the
        /// three yields a name.
        /// </summary>
        private static bool TryResolveName(RhinoObject rhinoObject, OutlinerNameRecord stored, out OutlinerResolvedName resolved)
        {
            resolved = default(OutlinerResolvedName);
            if (rhinoObject == null) return false;

            string objectName = (rhinoObject.Attributes.Name ?? string.Empty).Trim();
            if (TryGetManagedName(rhinoObject, out ManagedObjectName managed))
            {
                // Even when the managed fields are valid, a sidecar record marked ManagedAlias
                // takes precedence over them.
                if (stored != null && stored.Ownership == OutlinerNameOwnership.ManagedAlias)
                {
                    resolved = FromRecord(stored, OutlinerResolvedNameKind.ManagedAlias);
                    return true;
                }

                // Without such a record, the dictionary decides the kind: no lineage root means a
                // plain managed alias, and a lineage root means a name derived from a user name.
                resolved = new OutlinerResolvedName
                {
                    Name = managed.Name,
                    Kind = string.IsNullOrWhiteSpace(managed.LineageRoot) ? OutlinerResolvedNameKind.ManagedAlias : OutlinerResolvedNameKind.UserDerivedNative,
                    Command = managed.Command,
                    Role = managed.Role,
                    LineageRoot = managed.LineageRoot
                };
                return true;
            }

            if (!string.IsNullOrWhiteSpace(objectName))
            {
                // The native name is credited to the sidecar only when its record claims
                // UserDerivedNative and holds exactly the same trimmed text; otherwise it is the
                // user's own name, with no command or role. Example: native "Wall.001" with a
                // matching derived record gives UserDerivedNative, and after a rename to "Wall A"
                // it becomes UserNative.
                bool sidecarOwned = stored != null &&
                                    stored.Ownership == OutlinerNameOwnership.UserDerivedNative &&
                                    string.Equals(stored.Name, objectName, StringComparison.Ordinal);
                resolved = sidecarOwned
                    ? FromRecord(stored, OutlinerResolvedNameKind.UserDerivedNative)
                    : new OutlinerResolvedName { Name = objectName, Kind = OutlinerResolvedNameKind.UserNative };
                return true;
            }

            // With no native name, the sidecar name is used alone, and any ownership other than
            // UserDerivedNative is reported as ManagedAlias.
            if (stored == null || string.IsNullOrWhiteSpace(stored.Name)) return false;
            resolved = FromRecord(
                stored,
                stored.Ownership == OutlinerNameOwnership.UserDerivedNative
                    ? OutlinerResolvedNameKind.UserDerivedNative
                    : OutlinerResolvedNameKind.ManagedAlias);
            return true;
        }

        public static string ResolveGroupDisplayName(RhinoDoc doc, Group group, string fallbackName)
        {
            // Order of precedence: the Rhino group name, then the name in the store's group
            // metadata, then the fallback. Names are trimmed, and a null fallback becomes empty
            // text.
            if (doc == null || group == null) return fallbackName ?? string.Empty;

            string rhinoGroupName = doc.Groups.GroupName(group.Index);
            if (!string.IsNullOrWhiteSpace(rhinoGroupName)) return rhinoGroupName.Trim();

            if (ObjectManagerPlugin.Instance?.NameStore?.TryGetGroup(doc.RuntimeSerialNumber, group.Id, out OutlinerNameRecord metadata) == true &&
                !string.IsNullOrWhiteSpace(metadata.Name))
            {
                return metadata.Name.Trim();
            }

            return fallbackName ?? string.Empty;
        }

        public static ISet<string> GetEffectiveGroupNames(RhinoDoc doc)
        {
            // The set ignores case, so group names that differ only in case count once; blank
            // names and deleted groups are left out.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (doc == null) return names;

            for (int i = 0; i < doc.Groups.Count; i++)
            {
                Group group = doc.Groups.FindIndex(i);
                if (group == null || group.IsDeleted) continue;
                string name = ResolveGroupDisplayName(doc, group, string.Empty);
                if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
            }
            return names;
        }

        public static bool TryApplyManagedName(
            RhinoDoc doc,
            Guid objectId,
            string name,
            string command,
            int operationNumber,
            string role,
            bool allowRoleUpgrade,
            bool allowExistingName,
            string lineageRoot = null)
        {
            RhinoObject rhinoObject = doc?.Objects.FindId(objectId);
            // Deleted objects and reference objects are never renamed.
            if (rhinoObject == null || rhinoObject.IsDeleted || rhinoObject.IsReference) return false;

            bool wasManaged = TryGetManagedName(rhinoObject, out ManagedObjectName previous);
            bool hadName = !string.IsNullOrWhiteSpace(rhinoObject.Attributes.Name);
            ObjectAliasDocumentStore nameStore = ObjectManagerPlugin.Instance?.NameStore;
            OutlinerNameRecord existingRecord = null;
            nameStore?.TryGetObject(doc.RuntimeSerialNumber, objectId, out existingRecord);
            // An object with a native name that is not backed by managed fields is left alone
            // unless a lineage root is given, so plain user names are not overwritten.
            if (hadName && !wasManaged && string.IsNullOrWhiteSpace(lineageRoot)) return false;
            // With allowRoleUpgrade set, an object that already has a role is refused. The role is
            // read from the managed fields if present, otherwise from the sidecar record. The
            // ternary reads existingRecord.Role only when the object is not managed, and in that
            // case the outer test guarantees the record exists.
            if ((wasManaged || existingRecord != null) && allowRoleUpgrade &&
                !string.IsNullOrWhiteSpace(wasManaged ? previous.Role : existingRecord.Role))
            {
                return false;
            }

            // This check comes before any ModifyAttributes call, so attributes are not changed
            // when there is no store to record the name.
            if (nameStore == null) return false;
            OutlinerNameOwnership ownership = OutlinerNameOwnershipPolicy.ResolveAutomaticName(lineageRoot);
            bool attributesChanged = false;
            // Names that are not user-derived live only in the sidecar. When allowExistingName is
            // set, a managed object first has its native name and managed keys cleared.
            if (ownership != OutlinerNameOwnership.UserDerivedNative && wasManaged && allowExistingName)
            {
                ObjectAttributes clearedAttributes = rhinoObject.Attributes.Duplicate();
                clearedAttributes.Name = string.Empty;
                ClearManagedName(clearedAttributes);
                attributesChanged = doc.Objects.ModifyAttributes(objectId, clearedAttributes, quiet: true);
                // A failed attribute update returns before the sidecar is touched, so the record
                // is not written for an object whose attributes did not change.
                if (!attributesChanged) return false;
            }
            else if (ownership == OutlinerNameOwnership.UserDerivedNative &&
                     !string.Equals(rhinoObject.Attributes.Name, name, StringComparison.Ordinal))
            {
                // Derived names are written as the native name itself, and the managed keys are
                // removed so stale dictionary fields cannot win over the record. This step is
                // skipped when the native name already matches.
                ObjectAttributes nativeAttributes = rhinoObject.Attributes.Duplicate();
                nativeAttributes.Name = name;
                ClearManagedName(nativeAttributes);
                attributesChanged = doc.Objects.ModifyAttributes(objectId, nativeAttributes, quiet: true);
                if (!attributesChanged) return false;
            }

            // Every path that reaches this point writes the sidecar. The method reports true if
            // either the attributes or the record changed.
            bool sidecarChanged = nameStore.SetObject(
                doc,
                objectId,
                name,
                ownership,
                command,
                operationNumber,
                role,
                lineageRoot);
            return attributesChanged || sidecarChanged;
        }

        public static bool TryGetInheritableRoot(RhinoObject rhinoObject, out string rootName)
        {
            rootName = string.Empty;
            if (!TryResolveName(rhinoObject, out OutlinerResolvedName name) || !name.IsUserNamed)
                return false;

            // Only user-named objects pass on a root: their lineage root if one is stored,
            // otherwise their own trimmed name. For example, an object named "Wall", or one whose
            // stored root is "Wall", both give "Wall".
            rootName = string.IsNullOrWhiteSpace(name.LineageRoot)
                ? name.Name.Trim()
                : name.LineageRoot.Trim();
            return rootName.Length > 0;
        }

        public static int NextOperationNumber(
            RhinoDoc doc,
            string command,
            ISet<string> reservedNames = null)
        {
            HashSet<string> usedNames = GetUsedNames(doc, null, reservedNames);
            int next = 1;
            while (true)
            {
                string prefix = FormatOperationPrefix(command, next);
                // A number counts as taken when some used name equals the prefix, or starts with
                // the prefix followed by a space, ignoring case. Example: with "Move.001 Box" and
                // "Move.002" in use, 1 and 2 collide and the result is 3; "Move.0010" does not
                // block 1.
                bool collision = usedNames.Any(name =>
                    string.Equals(name, prefix, StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith(prefix + " ", StringComparison.OrdinalIgnoreCase));
                if (!collision) return next;
                next++;
            }
        }

        public static string NextNumberedName(
            RhinoDoc doc,
            string baseName,
            IEnumerable<Guid> excludedObjectIds = null,
            ISet<string> reservedNames = null)
        {
            // Names of excluded objects are not counted as used; NextCopyName relies on this so
            // the new copy's current name does not block a number.
            HashSet<Guid> excluded = excludedObjectIds == null ? null : new HashSet<Guid>(excludedObjectIds);
            HashSet<string> usedNames = GetUsedNames(doc, excluded, reservedNames);
            int next = 1;
            while (true)
            {
                // Returns the lowest free number and fills gaps: with "Box.001" and "Box.003"
                // used, the result is "Box.002". The lookup ignores case.
                string name = $"{baseName}.{next:000}";
                if (!usedNames.Contains(name)) return name;
                next++;
            }
        }

        public static string NextCopyName(RhinoDoc doc, string sourceName, Guid copiedObjectId, ISet<string> reservedNames = null)
        {
            return NextNumberedName(
                doc,
                OutlinerStrings.AppendCopySuffix(sourceName),
                new[] { copiedObjectId },
                reservedNames);
        }

        public static GenericObjectNameAllocator CreateGenericNameAllocator(
            RhinoDoc doc,
            IEnumerable<Guid> excludedObjectIds = null,
            ISet<string> reservedNames = null)
        {
            // Always a set here, never null, because the replay below filters on it.
            HashSet<Guid> excluded = excludedObjectIds == null ? new HashSet<Guid>() : new HashSet<Guid>(excludedObjectIds);
            var allocator = new GenericObjectNameAllocator(
                GetUsedNames(doc, excluded, reservedNames));

            if (doc != null)
            {
                // Replays the allocator over every live, non-excluded object that has no resolved
                // name, in runtime serial order, so the counters first move past the numbers those
                // objects would get. Example: with two unnamed circles and no used Circle names,
                // the replay takes Circle.001 and Circle.002, and the caller's next Next("Circle")
                // returns Circle.003.
                foreach (RhinoObject item in doc.Objects
                    .Where(item => item != null && !item.IsDeleted && !excluded.Contains(item.Id) && !TryResolveName(item, out _))
                    .OrderBy(item => item.RuntimeSerialNumber))
                {
                    string baseName = GetGenericNameBase(doc, item);
                    allocator.Next(baseName);
                }
            }
            return allocator;
        }

        public static bool UsesGenericCopyNaming(RhinoObject rhinoObject)
        {
            if (rhinoObject == null) return false;
            // An object with no resolved name always uses generic naming. A named object uses it
            // only when its name came from the Copy command (any case) with exactly the
            // GenericShape role.
            if (!TryResolveName(rhinoObject, out OutlinerResolvedName name)) return true;
            return string.Equals(name.Command, "Copy", StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(name.Role, GenericCopyRole, StringComparison.Ordinal);
        }

        public static string GetGenericNameBase(RhinoDoc doc, RhinoObject rhinoObject)
        {
            if (rhinoObject == null) return "Object";
            // Without a document, the shape tests fall back to RhinoMath.ZeroTolerance and an
            // angle tolerance of one degree.
            return ObjectPresentation.FromObject(
                rhinoObject,
                doc?.ModelAbsoluteTolerance ?? RhinoMath.ZeroTolerance,
                doc?.ModelAngleToleranceRadians ?? RhinoMath.ToRadians(1.0)).BaseName;
        }

        public static string GetSourceDisplayBase(RhinoDoc doc, RhinoObject rhinoObject)
        {
            if (rhinoObject == null) return "Object";
            // A resolved name wins; otherwise the type-based base name is used, which reads its
            // tolerances from doc.
            if (TryResolveName(rhinoObject, out OutlinerResolvedName name)) return name.Name.Trim();
            return ObjectPresentation.FromObject(
                rhinoObject,
                doc.ModelAbsoluteTolerance,
                doc.ModelAngleToleranceRadians).BaseName;
        }

        public static string GetCopySourceBase(RhinoDoc doc, RhinoObject rhinoObject)
        {
            string sourceName = GetSourceDisplayBase(doc, rhinoObject);
            // Only names recorded as coming from Copy are stripped back to their series base. So
            // "Box Copy.002" made by Copy gives "Box", while the same text typed by a user is
            // returned unchanged.
            if (!TryResolveName(rhinoObject, out OutlinerResolvedName name) ||
                !string.Equals(name.Command, "Copy", StringComparison.OrdinalIgnoreCase))
            {
                return sourceName;
            }

            return GetCopySeriesBase(sourceName);
        }

        public static string GetCopySeriesBase(string sourceName)
        {
            string value = (sourceName ?? string.Empty).Trim();
            foreach (string suffix in new[] { "のコピー.", " Copy." })
            {
                int suffixIndex = value.LastIndexOf(suffix, StringComparison.OrdinalIgnoreCase);
                // A suffix counts only when its last occurrence is followed by exactly three
                // characters to the end of the text and all of them are digits; the search ignores
                // case. Example: "Box Copy.012" has " Copy." at index 3, and 3 + 6 + 3 = 12
                // matches the length, so "Box" is returned. "Box Copy.12" fails the length test
                // and comes back trimmed but otherwise unchanged.
                if (suffixIndex < 0 || suffixIndex + suffix.Length + 3 != value.Length)
                    continue;

                string digits = value.Substring(suffixIndex + suffix.Length);
                if (digits.Length == 3 && digits.All(char.IsDigit))
                    return value.Substring(0, suffixIndex);
            }
            return value;
        }

        public static string FormatOperationPrefix(string command, int operationNumber)
        {
            // The 000 format pads to at least three digits: ("Move", 7) gives "Move.007", and 1234
            // gives "Move.1234".
            return $"{command}.{operationNumber:000}";
        }

        private static HashSet<string> GetUsedNames(RhinoDoc doc, ISet<Guid> excludedObjectIds, ISet<string> reservedNames)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (doc != null)
            {
                // One store snapshot per call serves every object's resolution. A null doc yields
                // only the non-blank reserved names, and all comparisons ignore case.
                IReadOnlyDictionary<Guid, OutlinerNameRecord> snapshot =
                    ObjectManagerPlugin.Instance?.NameStore?.GetObjectSnapshot(doc.RuntimeSerialNumber);
                foreach (RhinoObject rhinoObject in doc.Objects)
                {
                    if (rhinoObject == null || rhinoObject.IsDeleted) continue;
                    if (excludedObjectIds != null && excludedObjectIds.Contains(rhinoObject.Id)) continue;
                    if (TryResolveName(rhinoObject, snapshot, out OutlinerResolvedName name)) names.Add(name.Name);
                }
            }

            if (reservedNames != null)
            {
                foreach (string name in reservedNames.Where(name => !string.IsNullOrWhiteSpace(name)))
                    names.Add(name);
            }
            return names;
        }

        /// <summary>
        /// A null record or null fields become empty strings, so results built here never hold null
        /// text.
        /// </summary>
        private static OutlinerResolvedName FromRecord(OutlinerNameRecord record, OutlinerResolvedNameKind kind)
        {
            return new OutlinerResolvedName
            {
                Name = record?.Name ?? string.Empty,
                Kind = kind,
                Command = record?.Command ?? string.Empty,
                Role = record?.Role ?? string.Empty,
                LineageRoot = record?.LineageRoot ?? string.Empty
            };
        }
    }
}
