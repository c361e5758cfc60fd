using System;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// The undo discipline every tool that writes to the document follows, on the main thread:
    /// open a record (refuse when none opens), snapshot, mutate, close the record, and on failure
    /// undo the record if the document changed. A rollback that fails, or a record that does not
    /// close, turns the result into <c>rollback_failed</c> with the details in <c>data.rollback</c>.
    /// </summary>
    internal static class UndoGuard
    {
        private const string RollbackFailedCode = "rollback_failed";

        /// <summary>
        /// What a rollback did. The default value means no rollback was attempted.
        /// </summary>
        internal struct RollbackResult
        {
            public bool Attempted;
            // The document had changed, so the record had to be undone.
            public bool Needed;
            public bool Succeeded;
            public string Reason;
            public uint Record;
            public bool RecordClosed;
            public int ObjectsBefore;
            public int ObjectsAfter;

            internal bool Failed => Attempted && Needed && !Succeeded;

            internal JObject ToJson()
            {
                return new JObject
                {
                    ["needed"] = Needed,
                    ["succeeded"] = Succeeded,
                    ["reason"] = Reason,
                    ["undo_record"] = Record,
                    ["record_closed"] = RecordClosed,
                    ["objects_before"] = ObjectsBefore,
                    ["objects_after"] = ObjectsAfter
                };
            }
        }

        /// <summary>
        /// Snapshot of the document: its identity, the object, layer and render material counts, and an
        /// order-independent digest of the object and layer ids and the objects' runtime serial numbers
        /// (an added, deleted, replaced or modified object, or an added or deleted layer, changes it;
        /// undoing that change restores it).
        /// </summary>
        internal sealed class DocState
        {
            internal uint DocSerial;
            internal bool Readable;
            internal int Objects;
            internal int Layers;
            internal int RenderMaterials;
            internal ulong ObjectIds;
            internal ulong LayerIds;
        }

        /// <summary>
        /// Opens this turn's undo record. A record a previous failure left open is closed first. Returns
        /// the record serial, or 0 with the reason in <paramref name="note"/> when none could be opened.
        /// </summary>
        internal static uint BeginUndoRecordWithRecovery(RhinoDoc doc, string description, out string note)
        {
            note = "";
            try
            {
                if (!doc.UndoRecordingEnabled)
                {
                    note = "Undo recording is turned off in this document.";
                    return 0;
                }
                if (doc.UndoRecordingIsActive)
                {
                    uint stale = doc.CurrentUndoRecordSerialNumber;
                    doc.EndUndoRecord(stale);
                    if (doc.UndoRecordingIsActive)
                    {
                        note = "An earlier undo record (" + stale + ") is still open and could not be closed; run ClearUndo.";
                        return 0;
                    }
                }
                uint record = doc.BeginUndoRecord(description);
                if (record == 0) note = "Rhino returned no undo record for \"" + description + "\".";
                return record;
            }
            catch (Exception ex)
            {
                note = "Opening the undo record failed: " + ex.Message;
                return 0;
            }
        }

        internal static bool CanMutate(uint record)
        {
            return record != 0;
        }

        /// <summary>The refusal when no undo record could be opened; nothing was changed.</summary>
        internal static ToolResult UndoUnavailable()
        {
            return ToolResult.Fail("Rhino did not open an undo record, so the change was not made: it could not be rolled back on failure.",
                "undo_unavailable");
        }

        /// <summary>Reads the document's state; an unreadable document gives a state with Readable false.</summary>
        internal static DocState Snapshot(RhinoDoc doc)
        {
            var state = new DocState();
            try
            {
                state.DocSerial = doc.RuntimeSerialNumber;
                state.Objects = doc.Objects.Count;
                state.Layers = doc.Layers.Count;
                state.RenderMaterials = doc.RenderMaterials.Count;
                foreach (RhinoObject o in DocObjectEnumeration.ListVisible(doc))
                    state.ObjectIds += Digest(o.Id) ^ (o.RuntimeSerialNumber * 0xD6E8FEB86659FD93UL);
                foreach (Layer l in doc.Layers)
                    if (l != null) state.LayerIds += Digest(l.Id);
                state.Readable = true;
            }
            catch
            {
                state.Readable = false;
            }
            return state;
        }

        /// <summary>Closes the record; false when it did not close.</summary>
        internal static bool EndUndoRecordChecked(RhinoDoc doc, uint record)
        {
            try
            {
                bool ended = doc.EndUndoRecord(record);
                return ended && !(doc.UndoRecordingIsActive && doc.CurrentUndoRecordSerialNumber == record);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Undoes the record only when the document changed since <paramref name="before"/>; an
        /// unchanged document is left alone, so Undo never reaches an earlier, unrelated step.
        /// </summary>
        internal static RollbackResult RollbackIfChanged(RhinoDoc doc, DocState before, uint record, bool recordClosed)
        {
            var r = new RollbackResult { Attempted = true, Record = record, RecordClosed = recordClosed };
            try
            {
                DocState now = Snapshot(doc);
                r.ObjectsBefore = before != null ? before.Objects : -1;
                r.ObjectsAfter = now.Objects;
                if (before == null || !before.Readable || !now.Readable)
                {
                    r.Needed = true;
                    r.Reason = "the document could not be read to tell whether it changed";
                    return r;
                }
                if (!ShouldUndo(before, now)) return r;
                r.Needed = true;
                if (!recordClosed)
                {
                    r.Reason = "the undo record could not be closed, so it cannot be undone";
                    return r;
                }
                if (!doc.Undo())
                {
                    r.Reason = "Rhino did not undo the record";
                    return r;
                }
                DocState after = Snapshot(doc);
                r.ObjectsAfter = after.Objects;
                if (!after.Readable || ShouldUndo(before, after))
                {
                    r.Reason = "the document still differs from its state before the tool ran";
                    return r;
                }
                r.Succeeded = true;
            }
            catch (Exception ex)
            {
                r.Reason = "the rollback failed: " + ex.Message;
            }
            return r;
        }

        /// <summary>A failed rollback turns the result into rollback_failed; otherwise the result stands.</summary>
        internal static ToolResult ApplyRollbackFailure(ToolResult result, RollbackResult rollback)
        {
            if (!rollback.Failed) return result;
            return Failure(result, "its changes could not be rolled back: " + rollback.Reason, rollback.ToJson());
        }

        /// <summary>An undo record that did not close turns the result into rollback_failed.</summary>
        internal static ToolResult ApplyRecordCloseFailure(ToolResult result, bool recordClosed)
        {
            if (recordClosed || (result != null && result.code == RollbackFailedCode)) return result;
            return Failure(result, "Rhino's undo record for this change could not be closed, so the change cannot be undone as one step",
                new JObject { ["record_closed"] = false });
        }

        /// <summary>
        /// Non-null when the two snapshots cannot be compared like for like: one is missing or
        /// unreadable, they are of different documents, or the object or layer count changed.
        /// </summary>
        internal static string InvalidDimensions(DocState before, DocState after)
        {
            if (before == null || after == null) return "no snapshot";
            if (!before.Readable || !after.Readable) return "the document could not be read";
            if (before.DocSerial != after.DocSerial) return "the snapshots are of different documents";
            if (before.Objects != after.Objects) return "object count changed from " + before.Objects + " to " + after.Objects;
            if (before.Layers != after.Layers) return "layer count changed from " + before.Layers + " to " + after.Layers;
            return null;
        }

        /// <summary>True when the document changed between two readable snapshots of the same document.</summary>
        internal static bool ShouldUndo(DocState before, DocState after)
        {
            if (before == null || after == null || !before.Readable || !after.Readable) return false;
            if (before.DocSerial != after.DocSerial) return false;
            return before.Objects != after.Objects || before.Layers != after.Layers
                || before.RenderMaterials != after.RenderMaterials || before.ObjectIds != after.ObjectIds || before.LayerIds != after.LayerIds;
        }

        // The failure keeps the original data (reports read it) and write mode, with the rollback details added.
        private static ToolResult Failure(ToolResult result, string what, JObject rollback)
        {
            string error = result != null && !result.ok && !string.IsNullOrEmpty(result.error)
                ? result.error + "; " + what
                : what;
            ToolResult failed = ToolResult.Fail(error, RollbackFailedCode);
            failed.data = result?.data ?? new JObject();
            failed.data["rollback"] = rollback;
            failed.write_mode = result?.write_mode;
            return failed;
        }

        // Order-independent: each id adds a mixed 64-bit value to the sum.
        private static ulong Digest(Guid id)
        {
            byte[] b = id.ToByteArray();
            ulong lo = BitConverter.ToUInt64(b, 0);
            ulong hi = BitConverter.ToUInt64(b, 8);
            return (lo * 0x9E3779B97F4A7C15UL) ^ (hi + 0xC2B2AE3D27D4EB4FUL);
        }
    }
}
