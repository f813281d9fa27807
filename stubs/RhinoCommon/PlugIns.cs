// Stand-in for the host program's RhinoCommon API: Rhino.PlugIns (PlugIn with the methods the host calls on
// load, save, open and shutdown), Rhino.PersistentSettings and the file options of Rhino.FileIO.
// HostStandIn.LoadPlugIn loads a plug-in; its settings live in memory for the life of the process.
using System.Runtime.InteropServices;
using Rhino.FileIO;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }

    public abstract class PlugIn
    {
        static readonly Dictionary<Guid, PersistentSettings> s_savedSettings = new();
        PersistentSettings _settings;

        public Guid Id => GetType().Assembly.GetCustomAttributes(typeof(GuidAttribute), false) is [GuidAttribute attribute, ..] ? new Guid(attribute.Value) : GetType().GUID;
        public string Name => GetType().Assembly.GetName().Name;

        /// <summary>The plug-in's settings: what SaveSettings last saved (by this or an earlier instance), then the changes since.</summary>
        public PersistentSettings Settings => _settings ??= s_savedSettings.TryGetValue(Id, out var saved) ? saved.Clone() : new PersistentSettings();

        public void SaveSettings() => s_savedSettings[Id] = Settings.Clone();

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }
        protected virtual bool ShouldCallWriteDocument(FileWriteOptions options) => false;
        protected virtual void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) { }
        protected virtual void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) { }

        internal LoadReturnCode CallOnLoad(ref string errorMessage) => OnLoad(ref errorMessage);
        internal void CallOnShutdown() => OnShutdown();
        internal bool CallShouldCallWriteDocument(FileWriteOptions options) => ShouldCallWriteDocument(options);
        internal void CallWriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) => WriteDocument(doc, archive, options);
        internal void CallReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) => ReadDocument(doc, archive, options);
    }
}

namespace Rhino
{
    public class PersistentSettings
    {
        readonly Dictionary<string, object> _values = new(StringComparer.Ordinal);

        public bool GetBool(string key, bool defaultValue) => _values.TryGetValue(key, out var v) && v is bool b ? b : defaultValue;
        public int GetInteger(string key, int defaultValue) => _values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public void SetBool(string key, bool value) => _values[key] = value;
        public void SetInteger(string key, int value) => _values[key] = value;

        internal PersistentSettings Clone()
        {
            var copy = new PersistentSettings();
            foreach (var entry in _values)
                copy._values[entry.Key] = entry.Value;
            return copy;
        }
    }
}

namespace Rhino.FileIO
{
    public class FileReadOptions
    {
        internal FileReadOptions() { }
        /// <summary>
        /// OpenMode and ImportMode are fixed in this stub, unlike Rhino, where they follow whether
        /// the file is being opened or imported.
        /// </summary>
        public bool OpenMode => true;
        public bool ImportMode => false;
    }

    public class FileWriteOptions
    {
        internal FileWriteOptions() { }
        /// <summary>
        /// Always false in this stub, whereas Rhino sets it to true when only the selected objects
        /// are exported.
        /// </summary>
        public bool WriteSelectedObjectsOnly => false;
    }
}
