/*
 * Tracks one process-wide group request, made of a document serial number and a set of member
 * object ids, so other code can ask whether a given object belongs to it. Begin publishes a new
 * request atomically, replacing any earlier one, and returns a scope whose disposal withdraws that
 * request. Matches reads the current request and checks both the document and the id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rhino;
using Rhino.DocObjects;

namespace ObjectManager.Outliner
{
    internal static class OutlinerGroupCommandInputRequest
    {
        private sealed class ActiveRequest
        {
            public uint DocumentSerialNumber { get; set; }
            public ISet<Guid> MemberIds { get; set; }
        }

        private static ActiveRequest _active;

        public static IDisposable Begin(uint documentSerialNumber, IEnumerable<Guid> memberIds)
        {
            // Empty Guids are dropped, and the ids are copied into a new set when Begin runs, so
            // later changes to the caller's sequence have no effect.
            var request = new ActiveRequest
            {
                DocumentSerialNumber = documentSerialNumber,
                MemberIds = new HashSet<Guid>((memberIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty))
            };
            Interlocked.Exchange(ref _active, request);
            return new RequestScope(request);
        }

        public static bool Matches(RhinoObject rhinoObject)
        {
            // Reads the latest published request. A null object, an object without a document, a
            // different document or a non-member all give false.
            ActiveRequest request = Volatile.Read(ref _active);
            RhinoDoc doc = rhinoObject?.Document;
            return request != null &&
                   doc != null &&
                   doc.RuntimeSerialNumber == request.DocumentSerialNumber &&
                   request.MemberIds.Contains(rhinoObject.Id);
        }

        private sealed class RequestScope : IDisposable
        {
            private ActiveRequest _request;

            public RequestScope(ActiveRequest request)
            {
                _request = request;
            }

            public void Dispose()
            {
                // Setting the field to null makes a second Dispose do nothing. The
                // compare-exchange clears the shared request only if it is still this one, so
                // disposing an older scope after a newer Begin leaves the newer request active.
                ActiveRequest request = Interlocked.Exchange(ref _request, null);
                if (request != null)
                    Interlocked.CompareExchange(ref _active, null, request);
            }
        }
    }
}
