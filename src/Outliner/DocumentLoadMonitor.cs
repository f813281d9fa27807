/*
 * Tracks which documents are ready, meaning fully opened with their first view update done or
 * newly created. The set is emptied per document on open start and on close, and each transition
 * is announced through DocumentOpening and DocumentReady. Merge-style opens are ignored, so
 * importing into an existing document does not make it not-ready. All access to the set takes a
 * lock, and the events are raised outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;

namespace ObjectManager.Outliner
{
    internal sealed class DocumentLoadStateEventArgs : EventArgs
    {
        public DocumentLoadStateEventArgs(uint documentSerialNumber)
        {
            DocumentSerialNumber = documentSerialNumber;
        }

        public uint DocumentSerialNumber { get; }
    }

    internal sealed class DocumentLoadMonitor : IDisposable
    {
        private bool _disposed;
        private readonly object _sync = new object();
        /// <summary>
        /// Holds runtime serial numbers, so a closed and reopened file counts as a new entry.
        /// </summary>
        private readonly HashSet<uint> _readyDocuments = new HashSet<uint>();

        public DocumentLoadMonitor()
        {
            // Documents already open with at least one view are treated as ready, since their open
            // events have already passed.
            foreach (RhinoDoc document in RhinoDoc.OpenDocuments(false).Where(candidate => candidate is not null && candidate.Views.Count() > 0))
            {
                _readyDocuments.Add(document.RuntimeSerialNumber);
            }

            RhinoDoc.BeginOpenDocument += OnBeginOpenDocument;
            RhinoDoc.EndOpenDocumentInitialViewUpdate += OnEndOpenDocumentInitialViewUpdate;
            RhinoDoc.NewDocument += OnNewDocument;
            RhinoDoc.CloseDocument += OnCloseDocument;
        }

        public event EventHandler<DocumentLoadStateEventArgs> DocumentOpening;
        public event EventHandler<DocumentLoadStateEventArgs> DocumentReady;

        /// <summary>
        /// Returns false after disposal, and for any serial number not yet marked ready.
        /// </summary>
        public bool IsReady(uint documentSerialNumber)
        {
            lock (_sync)
            {
                return !_disposed && _readyDocuments.Contains(documentSerialNumber);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Handlers are detached before the set is cleared. A late MarkReady call still sees
            // _disposed and adds nothing.
            _disposed = true;
            RhinoDoc.BeginOpenDocument -= OnBeginOpenDocument;
            RhinoDoc.EndOpenDocumentInitialViewUpdate -= OnEndOpenDocumentInitialViewUpdate;
            RhinoDoc.NewDocument -= OnNewDocument;
            RhinoDoc.CloseDocument -= OnCloseDocument;
            lock (_sync)
            {
                _readyDocuments.Clear();
            }
        }

        private void OnBeginOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            // A merge brings geometry into an already open document, so its readiness is left
            // unchanged.
            if (e.Merge)
            {
                return;
            }

            uint serialNumber = e.DocumentSerialNumber;
            lock (_sync)
            {
                _readyDocuments.Remove(serialNumber);
            }

            DocumentOpening?.Invoke(this, new DocumentLoadStateEventArgs(serialNumber));
        }

        private void OnEndOpenDocumentInitialViewUpdate(object sender, DocumentOpenEventArgs e)
        {
            if (e.Merge)
            {
                return;
            }

            MarkReady(e.DocumentSerialNumber);
        }

        private void OnNewDocument(object sender, DocumentEventArgs e)
        {
            MarkReady(e.DocumentSerialNumber);
        }

        private void OnCloseDocument(object sender, DocumentEventArgs e)
        {
            lock (_sync)
            {
                _readyDocuments.Remove(e.DocumentSerialNumber);
            }
        }

        /// <summary>
        /// Adds the number under the lock but raises DocumentReady outside it, so a subscriber that
        /// calls IsReady cannot deadlock. Nothing is raised after disposal.
        /// </summary>
        private void MarkReady(uint documentSerialNumber)
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                _readyDocuments.Add(documentSerialNumber);
            }

            DocumentReady?.Invoke(this, new DocumentLoadStateEventArgs(documentSerialNumber));
        }
    }
}
