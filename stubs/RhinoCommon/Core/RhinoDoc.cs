// Stand-in for RhinoCommon's Rhino.RhinoDoc: document identity and the active document. The tables, events and
// file I/O are in the Doc/ files of this stand-in (same partial class).
namespace Rhino
{
    public partial class RhinoDoc : IDisposable
    {
        private static readonly object DocsLock = new object();
        private static readonly List<RhinoDoc> OpenDocs = new List<RhinoDoc>();
        private static uint _nextSerial;
        private static RhinoDoc _active;

        private RhinoDoc(bool headless)
        {
            IsHeadless = headless;
            lock (DocsLock)
            {
                RuntimeSerialNumber = ++_nextSerial;
                OpenDocs.Add(this);
            }
            InitTables();
        }

        public uint RuntimeSerialNumber { get; }

        public bool IsHeadless { get; }

        public static RhinoDoc ActiveDoc
        {
            get { lock (DocsLock) return _active; }
            internal set { lock (DocsLock) _active = value; }
        }

        public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber)
        {
            lock (DocsLock) return OpenDocs.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);
        }

        /// <summary>The host's document (made active).</summary>
        internal static RhinoDoc CreateActive()
        {
            var doc = new RhinoDoc(false);
            ActiveDoc = doc;
            return doc;
        }

        public static RhinoDoc CreateHeadless(string templateFileName) => new RhinoDoc(true);

        /// <summary>Closes the document: it is no longer found by serial number.</summary>
        public void Dispose()
        {
            lock (DocsLock)
            {
                if (!OpenDocs.Remove(this)) return;
                if (_active == this) _active = null;
            }
            OnClosed();
        }

        partial void InitTables();

        partial void OnClosed();
    }
}
