/*
 * Assembles one build's report as a JSON object from the plan, the interpreter run, the write or
 * dry-run estimates and the cut counts. Build fills the fixed fields, then adds stage entries
 * under a per-stage size cap and a total cap of half of MaxDataBytes. It then shrinks the object
 * until its compact UTF-8 size fits: first the open-end samples are emptied, then trailing stages
 * are removed, then checks, layer counts and warnings, and last a skeleton replaces the whole
 * report. NoteWriteFailure edits a report Build has already produced. BoundedCounts and
 * BoundedStrings cap maps and lists, folding the rest into one entry.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent.Cad
{
    public static class CadBuildReport
    {
        public sealed class Inputs
        {
            public CadPlan Plan;
            public CadInterpreterResult Run;
            public string BuildId;
            public CadWriteOutcome Write;
            public int BuildFailed;
            public int? WouldBeObjects;
            public double WouldBeArea, WouldBePerimeter;
            public long SolidBuildMs;
            public double[] BBox;
            public List<string> Warnings;
            public CadSolidBuildOutcome Cuts;
        }

        public const int MaxDataBytes = 48 * 1024;
        public const int MaxStages = 40;
        public const int MaxStageBytes = 2048;
        public const int MaxOpenEndSamples = 50;
        public const int MaxWarnings = 12;
        public const int MaxWarningChars = 200;
        public const int MaxCountRows = 64;
        public const int MaxCountKeyChars = 80;

        public static JObject Build(Inputs inp)
        {
            CadPlan plan = inp.Plan;
            var run = inp.Run;
            // The origin is rounded to one decimal place.
            var plannedOrigin = new JArray(Math.Round(run.OriginX, 1), Math.Round(run.OriginY, 1));

            var data = new JObject
            {
                ["import_id"] = plan.ImportId,
                ["origin"] = plannedOrigin,
                ["plan_ms"] = run.ElapsedMs,
                ["planned_objects"] = run.PlannedObjects,
                ["dry_run"] = plan.DryRun,
            };
            if (!string.IsNullOrEmpty(plan.TargetRoot)) data["target_root"] = plan.TargetRoot;
            if (inp.BuildId != null) data["build_id"] = inp.BuildId;
            if (inp.SolidBuildMs > 0) data["build_ms"] = inp.SolidBuildMs;
            if (run.FailedStageId != null) data["failed_stage"] = run.FailedStageId;

            // A real write's counts take precedence over the estimates; failures from the solid
            // build are added to the write's failures.
            int made = inp.Write != null ? inp.Write.Made : (inp.WouldBeObjects ?? 0);
            int failed = inp.BuildFailed + (inp.Write != null ? inp.Write.Failed : 0);
            double area = inp.Write != null ? inp.Write.FootprintArea : inp.WouldBeArea;
            double perim = inp.Write != null ? inp.Write.Perimeter : inp.WouldBePerimeter;
            // The object-count block appears only when something was made, a write happened, or an
            // estimate was supplied.
            if (made > 0 || inp.Write != null || inp.WouldBeObjects != null)
            {
                data["objects"] = made;
                data["failed"] = failed;
                // UnitScaleMm is read as millimetres per drawing unit, so this is metres per unit,
                // and area scales by its square: a scale of 10 gives 0.01 m per unit, and 50000
                // square units become 5 m². A non-positive scale counts as 1 mm per unit.
                double mPerUnit = (plan.UnitScaleMm > 0 ? plan.UnitScaleMm : 1.0) / 1000.0;
                data["expected"] = new JObject
                {
                    ["objects"] = made,
                    ["failed"] = failed,
                    ["footprint_area_m2"] = Math.Round(area * mPerUnit * mPerUnit, 3),
                    ["footprint_area_drawing_units"] = Math.Round(area, 1),
                    ["total_perimeter_drawing_units"] = Math.Round(perim, 1),
                    ["base_z"] = plan.Default("base_z", 0.0),
                };
            }
            if (inp.Write != null)
            {
                data["replaced_previous"] = inp.Write.ReplacedPrevious;
                data["write_ms"] = inp.Write.Ms;
                data["objects_by_layer"] = BoundedCounts(inp.Write.ByLayer, MaxCountRows);
            }
            if (inp.Cuts != null && inp.Cuts.CutPlanned > 0)
            {
                var openings = new JObject
                {
                    // Opening-level: planned / cut / fallback / not_run.
                    ["cuts_planned"]  = inp.Cuts.CutPlanned,
                    ["cut_ok"]        = inp.Cuts.CutOk,
                    ["cut_fallback"]  = inp.Cuts.CutFallback,
                    ["cut_not_run"]   = inp.Cuts.CutNotRun,
                    // Object-level: wall counts.
                    ["walls_planned"]  = inp.Cuts.CutPlannedWalls,
                    ["cut_ok_walls"]        = inp.Cuts.CutOkWalls,
                    ["cut_fallback_walls"]  = inp.Cuts.CutFallbackWalls,
                    ["cut_not_run_walls"]   = inp.Cuts.CutNotRunWalls,
                    ["counts_reliable"] = inp.Cuts.CutCountsConsistent,
                };
                if (inp.Cuts.CutReasons.Count > 0) openings["cut_fallback_reasons"] = BoundedCounts(inp.Cuts.CutReasons, MaxCountRows);
                data["openings"] = openings;
            }
            // The box is reported only when it has exactly six values; any other length leaves it
            // out.
            if (inp.BBox != null && inp.BBox.Length == 6)
                data["bbox"] = new JArray(Math.Round(inp.BBox[0], 1), Math.Round(inp.BBox[1], 1), Math.Round(inp.BBox[2], 1),
                                          Math.Round(inp.BBox[3], 1), Math.Round(inp.BBox[4], 1), Math.Round(inp.BBox[5], 1));
            var warns = BoundedStrings(inp.Warnings, MaxWarnings, MaxWarningChars);
            if (warns != null) data["warnings"] = warns;

            int truncated = 0;
            JArray stagesArr = new JArray();
            int stageBytes = 0;
            // At most MaxStages entries are kept. A stage over MaxStageBytes is replaced by its
            // skeleton, which also marks the report truncated, and the loop stops once stage bytes
            // would pass 24 KiB (half of MaxDataBytes), leaving room for the other fields.
            foreach (var st in run.Stages)
            {
                if (stagesArr.Count >= MaxStages) { truncated = run.Stages.Count - stagesArr.Count; break; }
                var so = StageObject(st);
                int sb = Size(so);
                if (sb > MaxStageBytes) { so = SkeletonStage(st); sb = Size(so); truncated = run.Stages.Count - stagesArr.Count; }
                if (stageBytes + sb > MaxDataBytes / 2) { truncated = run.Stages.Count - stagesArr.Count; break; }
                stageBytes += sb;
                stagesArr.Add(so);
            }
            // This recomputes the remainder for every way the loop can end short, including a full
            // stage list.
            if (stagesArr.Count < run.Stages.Count) truncated = run.Stages.Count - stagesArr.Count;
            data["stages"] = stagesArr;
            if (run.Checks != null) data["checks"] = ChecksObject(run.Checks);
            data["truncated"] = truncated > 0;

            // Shrinking goes from least to most informative content, and each step sets the
            // truncated flag.
            if (Size(data) > MaxDataBytes && data["checks"] is JObject ch && ch["open_end_samples"] != null)
            { ch["open_end_samples"] = new JArray(); data["truncated"] = true; }
            while (Size(data) > MaxDataBytes && stagesArr.Count > 0)
            { stagesArr.RemoveAt(stagesArr.Count - 1); data["truncated"] = true; }
            if (Size(data) > MaxDataBytes) { data.Remove("checks"); data.Remove("objects_by_layer"); data.Remove("warnings"); data["truncated"] = true; }
            // If the required fields alone still exceed the budget, only the skeleton is returned.
            if (Size(data) > MaxDataBytes) return Skeleton(plan, run, made, failed);
            return data;
        }

        /// <summary>
        /// Holds just the identity and count fields. The import id is clipped to 64 characters, and
        /// report_dropped marks that the full report was discarded.
        /// </summary>
        static JObject Skeleton(CadPlan plan, CadInterpreterResult run, int objects, int failed)
            => new JObject
            {
                ["import_id"] = Clip(plan.ImportId, MaxCountRows),
                ["dry_run"] = plan.DryRun,
                ["planned_objects"] = run.PlannedObjects,
                ["objects"] = objects,
                ["failed"] = failed,
                ["stages"] = new JArray(),
                ["truncated"] = true,
                ["report_dropped"] = true,
            };

        // Marks a failed write. With reliable counts the report confirms that zero
        // objects were written; otherwise the count fields are dropped and the
        // counts are marked unreliable.
        public static void NoteWriteFailure(JObject data, int plannedObjects, bool countsReliable)
        {
            if (data == null) return;
            // rolled_back mirrors countsReliable, so an uncertain write is not reported as rolled
            // back.
            data["rolled_back"] = countsReliable;
            if (countsReliable)
            {
                data["objects"] = 0;
                data["failed"] = plannedObjects;
                data["counts_reliable"] = true;
                // An expected block is created when Build did not produce one, so a reliable
                // failure always reports zeroed totals.
                var ex = data["expected"] as JObject;
                if (ex == null) data["expected"] = ex = new JObject();
                ex["objects"] = 0;
                ex["failed"] = plannedObjects;
                ex["footprint_area_m2"] = 0.0;
                ex["footprint_area_drawing_units"] = 0.0;
                ex["total_perimeter_drawing_units"] = 0.0;
            }
            else
            {
                // Counts that cannot be trusted are removed entirely rather than left stale.
                data.Remove("objects");
                data.Remove("failed");
                data.Remove("expected");
                data.Remove("objects_by_layer");
                data["counts_reliable"] = false;
            }
        }

        public static JObject BoundedCounts(Dictionary<string, int> map, int maxKeys)
        {
            var o = new JObject();
            if (map == null || map.Count == 0) return o;
            // Largest first; clipped keys that collide are merged, and rows past the
            // cap fold into one total.
            var pairs = new List<KeyValuePair<string, int>>(map);
            // Rows are ordered by value, largest first, with ties broken by ordinal key so the
            // output is deterministic.
            pairs.Sort((a, b) => b.Value != a.Value ? b.Value.CompareTo(a.Value) : string.CompareOrdinal(a.Key, b.Key));
            var named = new List<string>();
            var tally = new Dictionary<string, int>(StringComparer.Ordinal);
            int folded = 0, foldedSum = 0;
            foreach (var kv in pairs)
            {
                string key = Clip(kv.Key, MaxCountKeyChars);
                // A key whose clipped form matches an earlier row is merged into that row even
                // after the cap is reached. For example, with maxKeys 2 and {a:5, b:3, c:2, d:1},
                // the result is a:5, b:3 and "…2 more":3.
                if (tally.TryGetValue(key, out int have)) tally[key] = have + kv.Value;
                else if (tally.Count >= maxKeys) { folded++; foldedSum += kv.Value; }
                else { tally[key] = kv.Value; named.Add(key); }
            }
            foreach (var k in named) o[k] = tally[k];
            if (folded > 0) o[FoldKey(tally, folded)] = foldedSum;
            return o;
        }

        /// <summary>
        /// Appends · until the fold label differs from every named key, so a real key spelled like
        /// the label is not overwritten.
        /// </summary>
        static string FoldKey(Dictionary<string, int> taken, int folded)
        {
            string k = "…" + folded + " more";
            while (taken.ContainsKey(k)) k += "·";
            return k;
        }

        public static JArray BoundedStrings(List<string> items, int maxItems, int maxChars)
        {
            if (items == null || items.Count == 0) return null;
            var a = new JArray();
            // Empty and null entries are skipped but still counted in the remainder. Fifteen
            // warnings with maxItems 12 give 12 clipped entries plus "…and 3 more".
            for (int i = 0; i < items.Count && a.Count < maxItems; i++)
            {
                string w = items[i];
                if (string.IsNullOrEmpty(w)) continue;
                a.Add(Clip(w, maxChars));
            }
            int rest = items.Count - a.Count;
            if (rest > 0) a.Add("…and " + rest + " more");   // the "+N more" shape
            // A list made only of empty entries still yields a single "…and N more" entry, so null
            // is returned only when nothing was added.
            return a.Count > 0 ? a : null;
        }

        /// <summary>
        /// Null becomes an empty string, and a clipped string is max characters plus the ellipsis.
        /// </summary>
        static string Clip(string s, int max)
            => s == null ? "" : (s.Length <= max ? s : s.Substring(0, max) + "…");

        static JObject StageObject(CadStageReport st)
        {
            var o = new JObject { ["id"] = st.Id, ["op"] = st.Op, ["ok"] = st.Ok, ["ms"] = st.Ms, ["metrics"] = st.Metrics ?? new JObject() };
            if (st.Code != null) o["code"] = st.Code;
            return o;
        }

        /// <summary>
        /// The stage keeps its id, op, outcome, time and code, but its metrics are replaced by the
        /// number of keys dropped.
        /// </summary>
        static JObject SkeletonStage(CadStageReport st)
        {
            var o = new JObject { ["id"] = st.Id, ["op"] = st.Op, ["ok"] = st.Ok, ["ms"] = st.Ms, ["metrics"] = new JObject { ["dropped_keys"] = st.Metrics == null ? 0 : st.Metrics.Count } };
            if (st.Code != null) o["code"] = st.Code;
            return o;
        }

        static JObject ChecksObject(CadCheckResult c)
        {
            var o = new JObject
            {
                ["regions_closed"] = c.RegionsClosed, ["regions_kept"] = c.RegionsKept,
                ["open_ends"] = c.OpenEnds, ["solids"] = c.SolidCount,
                ["solid_overlaps"] = c.SolidOverlaps,
                ["solid_overlaps_exact"] = c.OverlapsExact, ["bbox_coverage"] = c.BBoxCoverage
            };
            // length_consumed is written only when the check produced a value.
            if (c.LengthConsumed != null) o["length_consumed"] = c.LengthConsumed.Value;
            if (c.UnsuitableReason != null) o["unsuitable_reason"] = c.UnsuitableReason;
            var samples = new JArray();
            // At most 50 samples are copied, each reduced to its first two coordinates.
            foreach (var p in c.OpenEndSamples)
            {
                if (samples.Count >= MaxOpenEndSamples) break;
                samples.Add(new JArray(p[0], p[1]));
            }
            o["open_end_samples"] = samples;
            return o;
        }

        /// <summary>
        /// Measures the compact serialized form in UTF-8 bytes. A serialization failure returns
        /// int.MaxValue, so the caller treats the token as over every budget.
        /// </summary>
        public static int Size(JToken t) { try { return System.Text.Encoding.UTF8.GetByteCount(t.ToString(Formatting.None)); } catch { return int.MaxValue; } }
    }
}
