/*
 * Connects picks made in the outliner to a Rhino command that is waiting for object input. Inspect
 * takes a snapshot of whether a command and an object getter are active. TracePointer logs a
 * numbered pointer event and returns an id, which TrySubmit or TrySubmitGroup then carry through
 * their own log lines. Each submit checks the target against the live getter and runs either a
 * `_SelID` script or `_ObjectOutlinerSelectGroup` with the members registered. It then inspects
 * the document again by its runtime serial number and reports each dispatched id to the optional
 * relationship hub. Every outcome passes through Result, which logs it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace ObjectManager.Outliner
{
    internal sealed class OutlinerCommandInputBridge
    {
        /// <summary>
        /// Optional. When it is null, dispatches still run but nothing is reported.
        /// </summary>
        private readonly OutlinerRelationshipHub? _relationshipHub;
        /// <summary>
        /// Last trace id handed out. The first TracePointer call on an instance returns 1.
        /// </summary>
        private int _traceSequence;

        public OutlinerCommandInputBridge(OutlinerRelationshipHub? relationshipHub = null)
        {
            _relationshipHub = relationshipHub;
        }

        /// <summary>
        /// A null document gives a probe where only HasDocument is false. If a Rhino query throws,
        /// the fields it would have filled keep their defaults.
        /// </summary>
        public OutlinerCommandInputProbe Inspect(RhinoDoc? doc)
        {
            var probe = new OutlinerCommandInputProbe
            {
                HasDocument = doc != null
            };
            if (doc == null)
                return probe;

            // The command state and the getter state are read in separate try blocks, so a failure
            // in one still leaves the other filled.
            try
            {
                probe.IsCommandRunning = doc.IsCommandRunning;
                probe.InGet = RhinoGet.InGet(doc);
                probe.InGetObject = RhinoGet.InGetObject(doc);
            }
            catch
            {
            }

            if (!TryGetActiveGetter(doc, out var getter))
                return probe;

            probe.HasActiveGetter = true;
            try
            {
                probe.GetterSerialNumber = getter!.SerialNumber;
                probe.ObjectCount = getter.ObjectCount;
                probe.GeometryFilter = getter.GeometryFilter;
                probe.ReferenceObjectSelect = getter.ReferenceObjectSelect;
            }
            catch
            {
            }

            return probe;
        }

        /// <summary>
        /// A null probe is replaced by a fresh Inspect. targetCount is clamped at zero in the log,
        /// so -3 logs as 0. The returned id is meant to be passed as traceId to TrySubmit or
        /// TrySubmitGroup.
        /// </summary>
        public int TracePointer(
            RhinoDoc? doc,
            Guid objectId,
            string? objectName,
            OutlinerCommandInputProbe? probe,
            string targetKind = "object",
            int targetCount = 1)
        {
            int id = ++_traceSequence;
            probe ??= Inspect(doc);
            OutlinerCommandInputDiagnostics.WriteLine(
                "Object Outliner command input #{0} [pointer]: target={1}:{2}, targets={3}, name=\"{4}\", doc={5}, command={6}, inGet={7}, inGetObject={8}, activeGetter={9}, getter={10}, count={11}, filter={12}",
                id,
                targetKind ?? "object",
                objectId,
                Math.Max(0, targetCount),
                Sanitize(objectName),
                doc?.RuntimeSerialNumber ?? 0,
                probe.IsCommandRunning,
                probe.InGet,
                probe.InGetObject,
                probe.HasActiveGetter,
                probe.GetterSerialNumber,
                probe.ObjectCount,
                probe.GeometryFilter);
            return id;
        }

        /// <summary>
        /// Steps run in this order: getter check, object validation, script run, re-inspection, hub
        /// report. No getter gives Inactive, any failed step gives Rejected with a reason, and
        /// success gives Dispatched with an empty reason.
        /// </summary>
        public OutlinerCommandInputResult TrySubmit(RhinoDoc? doc, Guid objectId, int traceId)
        {
            var probe = Inspect(doc);
            if (!probe.HasActiveGetter)
                return Result(traceId, OutlinerCommandInputStatus.Inactive, "no-active-getter", 0, 0, 0,
                    $"command={probe.IsCommandRunning}, inGet={probe.InGet}, inGetObject={probe.InGetObject}");

            if (!TryValidateObject(doc, objectId, probe.ReferenceObjectSelect, out var rejectionReason, out var detail))
                return Result(traceId, OutlinerCommandInputStatus.Rejected, rejectionReason, probe.GetterSerialNumber,
                    probe.ObjectCount, probe.ObjectCount, detail);

            // doc cannot be null here, because HasActiveGetter is set only after the null-document
            // return in Inspect.
            var docSerialNumber = doc!.RuntimeSerialNumber;
            // The D format writes the 36-character hyphenated GUID without braces.
            string script = $"_SelID {objectId:D}";
            bool dispatched;
            try
            {
                // The second argument keeps the script from being echoed to the command line.
                dispatched = RhinoApp.RunScript(script, false);
            }
            catch (Exception ex)
            {
                return Result(traceId, OutlinerCommandInputStatus.Rejected, "selid-exception", probe.GetterSerialNumber,
                    probe.ObjectCount, probe.ObjectCount,
                    $"{detail}, exception={ex.GetType().FullName}: {Sanitize(ex.Message)}");
            }

            // The document is looked up again by serial number after the script has run. If it is
            // no longer found, Inspect gets null and reports no document and no getter.
            var refreshedDoc = RhinoDoc.FromRuntimeSerialNumber(docSerialNumber);
            var after = Inspect(refreshedDoc);
            string dispatchDetail =
                $"method=SelID, runScript={dispatched}, afterActiveGetter={after.HasActiveGetter}, afterGetter={after.GetterSerialNumber}, afterCount={after.ObjectCount}, {detail}";
            OutlinerCommandInputDiagnostics.WriteLine(
                "Object Outliner command input #{0} [dispatch]: {1}",
                traceId,
                dispatchDetail);

            // The before count comes from the first probe and the after count from the probe taken
            // after the script, so the log shows any change in the getter's count.
            if (!dispatched)
                return Result(traceId, OutlinerCommandInputStatus.Rejected, "selid-did-not-run", probe.GetterSerialNumber,
                    probe.ObjectCount, after.ObjectCount, dispatchDetail);

            // The hub is told only about selections whose script actually ran.
            _relationshipHub?.ReportCommandInput(
                docSerialNumber,
                objectId,
                probe.GetterSerialNumber,
                probe.GeometryFilter);

            return Result(traceId, OutlinerCommandInputStatus.Dispatched, string.Empty, probe.GetterSerialNumber,
                probe.ObjectCount, after.ObjectCount, dispatchDetail);
        }

        /// <summary>
        /// Mirrors TrySubmit for a whole group. The group itself is validated, rather than each
        /// member against the getter's rules.
        /// </summary>
        public OutlinerCommandInputResult TrySubmitGroup(
            RhinoDoc? doc,
            Guid groupId,
            int groupIndex,
            IEnumerable<Guid> memberIds,
            int traceId)
        {
            var probe = Inspect(doc);
            if (!probe.HasActiveGetter)
                return Result(traceId, OutlinerCommandInputStatus.Inactive, "no-active-getter", 0, 0, 0,
                    $"command={probe.IsCommandRunning}, inGet={probe.InGet}, inGetObject={probe.InGetObject}");

            // A null member list is treated as empty, and empty GUIDs and duplicates are dropped.
            // For example, {A, A, Empty} becomes the single member A.
            var members = (memberIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty).Distinct().ToList();
            bool groupExists = false;
            try
            {
                // A negative index skips the lookup. The found group must also carry groupId, so
                // an index that now points at a different group counts as missing.
                var group = groupIndex < 0 ? null : doc!.Groups.FindIndex(groupIndex);
                groupExists = group != null && !group.IsDeleted && group.Id == groupId;
            }
            catch
            {
                groupExists = false;
            }

            string detail = $"groupId={groupId}, groupIndex={groupIndex}, members={members.Count}";
            // A missing group takes precedence as the reason. "empty-group" is reported only when
            // the group exists but no members remain.
            if (!groupExists || members.Count == 0)
                return Result(traceId, OutlinerCommandInputStatus.Rejected,
                    groupExists ? "empty-group" : "missing-group", probe.GetterSerialNumber,
                    probe.ObjectCount, probe.ObjectCount, detail);

            var docSerialNumber = doc!.RuntimeSerialNumber;
            bool dispatched;
            try
            {
                // The request scope is disposed as soon as RunScript returns, so the members are
                // registered only while the selection command runs.
                using (OutlinerGroupCommandInputRequest.Begin(docSerialNumber, members))
                    dispatched = RhinoApp.RunScript("_ObjectOutlinerSelectGroup", false);
            }
            catch (Exception ex)
            {
                return Result(traceId, OutlinerCommandInputStatus.Rejected, "group-selection-exception",
                    probe.GetterSerialNumber, probe.ObjectCount, probe.ObjectCount,
                    $"{detail}, exception={ex.GetType().FullName}: {Sanitize(ex.Message)}");
            }

            var refreshedDoc = RhinoDoc.FromRuntimeSerialNumber(docSerialNumber);
            var after = Inspect(refreshedDoc);
            string dispatchDetail =
                $"method=ObjectOutlinerSelectGroup, runScript={dispatched}, afterActiveGetter={after.HasActiveGetter}, afterGetter={after.GetterSerialNumber}, afterCount={after.ObjectCount}, {detail}";
            OutlinerCommandInputDiagnostics.WriteLine(
                "Object Outliner command input #{0} [dispatch]: {1}",
                traceId,
                dispatchDetail);

            if (!dispatched)
                return Result(traceId, OutlinerCommandInputStatus.Rejected, "group-selection-did-not-run",
                    probe.GetterSerialNumber, probe.ObjectCount, after.ObjectCount, dispatchDetail);

            // Each distinct member is reported once, with the getter serial and filter captured
            // before dispatch.
            foreach (var memberId in members)
                _relationshipHub?.ReportCommandInput(
                    docSerialNumber,
                    memberId,
                    probe.GetterSerialNumber,
                    probe.GeometryFilter);

            return Result(traceId, OutlinerCommandInputStatus.Dispatched, string.Empty,
                probe.GetterSerialNumber, probe.ObjectCount, after.ObjectCount, dispatchDetail);
        }

        /// <summary>
        /// An exception from Rhino is treated the same as having no active getter.
        /// </summary>
        private static bool TryGetActiveGetter(RhinoDoc? doc, out GetObject? getter)
        {
            getter = null;
            if (doc == null)
                return false;
            try
            {
                getter = GetObject.ActiveGetObject(doc);
            }
            catch
            {
                getter = null;
            }
            return getter != null;
        }

        /// <summary>
        /// Rejection reasons are checked in this order: missing, unavailable, reference. detail is
        /// filled only once the object is found, so a missing or deleted object returns an empty
        /// detail.
        /// </summary>
        private static bool TryValidateObject(
            RhinoDoc? doc,
            Guid objectId,
            bool referenceObjectSelect,
            out string rejectionReason,
            out string detail)
        {
            rejectionReason = string.Empty;
            detail = string.Empty;
            var rhinoObject = objectId == Guid.Empty || doc == null ? null : doc.Objects.FindId(objectId);
            if (rhinoObject == null || rhinoObject.IsDeleted)
            {
                rejectionReason = "missing-object";
                return false;
            }

            detail = DescribeObject(rhinoObject);
            // The selection state is ignored, so an object that is already selected can still be
            // picked; the other flags ask about plain availability.
            if (!rhinoObject.IsSelectable(true, false, false, false))
            {
                rejectionReason = "unavailable-object";
                return false;
            }

            // Reference objects pass only when the active getter allows reference selection.
            if (rhinoObject.IsReference && !referenceObjectSelect)
            {
                rejectionReason = "reference-object";
                return false;
            }

            return true;
        }

        /// <summary>
        /// A null reason is stored as empty. An empty reason is logged as "dispatched", and detail
        /// is appended after a comma only when it is non-empty.
        /// </summary>
        private static OutlinerCommandInputResult Result(
            int traceId,
            OutlinerCommandInputStatus status,
            string reason,
            uint getterSerialNumber,
            int beforeCount,
            int afterCount,
            string detail)
        {
            var result = new OutlinerCommandInputResult
            {
                Status = status,
                Reason = reason ?? string.Empty,
                GetterSerialNumber = getterSerialNumber,
                BeforeCount = beforeCount,
                AfterCount = afterCount
            };
            OutlinerCommandInputDiagnostics.WriteLine(
                "Object Outliner command input #{0} [result]: status={1}, reason={2}, getter={3}, count={4}->{5}{6}",
                traceId,
                status,
                string.IsNullOrEmpty(reason) ? "dispatched" : reason,
                getterSerialNumber,
                beforeCount,
                afterCount,
                string.IsNullOrEmpty(detail) ? string.Empty : ", " + detail);
            return result;
        }

        private static string DescribeObject(RhinoObject? rhinoObject)
        {
            if (rhinoObject == null)
                return "object=null";
            return
                $"objectType={rhinoObject.ObjectType}, selected={rhinoObject.IsSelected(false)}, hidden={rhinoObject.IsHidden}, locked={rhinoObject.IsLocked}, reference={rhinoObject.IsReference}";
        }

        /// <summary>
        /// Keeps each logged value on one line. Double quotes become single quotes so they cannot
        /// break the quoted name field in the pointer log.
        /// </summary>
        private static string Sanitize(string? value)
        {
            return (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Replace("\"", "'");
        }
    }
}
