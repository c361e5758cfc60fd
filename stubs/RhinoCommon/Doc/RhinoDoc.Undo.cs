// Stand-in for RhinoCommon (Rhino 8): undo records of the in-memory document, written for this project's callers.
// Every table records how to revert each change it makes while a record is open; Undo reverts the last closed record.
namespace Rhino
{
    public partial class RhinoDoc
    {
        private sealed class UndoRecord
        {
            public uint Serial;
            public string Description;
            public readonly List<Action> Reverts = new List<Action>();
        }

        private static uint _nextUndoSerial;
        private readonly List<UndoRecord> _undoStack = new List<UndoRecord>();
        private UndoRecord _openRecord;
        private bool _undoing;

        public bool UndoRecordingEnabled { get; set; } = true;

        public bool UndoRecordingIsActive => _openRecord != null;

        public uint CurrentUndoRecordSerialNumber => _openRecord?.Serial ?? 0;

        /// <summary>Opens a record; 0 when one is already open or recording is disabled.</summary>
        public uint BeginUndoRecord(string description)
        {
            if (!UndoRecordingEnabled || _openRecord != null) return 0;
            _openRecord = new UndoRecord
            {
                Serial = Interlocked.Increment(ref _nextUndoSerial),
                Description = description ?? ""
            };
            return _openRecord.Serial;
        }

        /// <summary>Closes the open record with this serial number; false when no such record is open. A record
        /// without changes is not kept.</summary>
        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (_openRecord == null || _openRecord.Serial != undoRecordSerialNumber) return false;
            if (_openRecord.Reverts.Count > 0) _undoStack.Add(_openRecord);
            _openRecord = null;
            return true;
        }

        /// <summary>Reverts every change of the last closed record; false while a record is open or none is left.</summary>
        public bool Undo()
        {
            if (_openRecord != null || _undoStack.Count == 0) return false;
            var record = _undoStack[_undoStack.Count - 1];
            _undoStack.RemoveAt(_undoStack.Count - 1);
            _undoing = true;
            try
            {
                for (int i = record.Reverts.Count - 1; i >= 0; i--) record.Reverts[i]();
            }
            finally
            {
                _undoing = false;
            }
            return true;
        }

        /// <summary>Descriptions of the closed records, oldest first (the host's listing).</summary>
        internal IReadOnlyList<string> UndoDescriptions => _undoStack.Select(r => r.Description).ToList();

        /// <summary>Tables call this for each change: the action reverts it when the open record is undone.</summary>
        internal void RecordUndo(Action revert)
        {
            if (_undoing || _openRecord == null || revert == null) return;
            _openRecord.Reverts.Add(revert);
        }
    }
}
