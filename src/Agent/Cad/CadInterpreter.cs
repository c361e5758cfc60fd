/*
 * Plain data types for a CAD build interpreter: options passed in, a report for each stage, and
 * the overall result. The only logic is Mm, which converts a length in millimetres into model
 * units using UnitScaleMm.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoAIRender.Agent.Cad
{
    public sealed class CadInterpreterOptions
    {
        public Func<bool>? Abort;
        public ICadBuildProgress? Progress;

        public int PerOpBudgetMs = 30000;
        public int TotalBudgetMs = 120000;
        public int MaxSolids = 5000;
        public double MinTolerance = 0.5;
        public double MaxTolerance = 20.0;

        public double UnitScaleMm = 1.0;

        public int RegionDeadlineMs = 30000;

        public IList<CadBlockInstanceRecord>? Blocks;

        public IDictionary<string, CadBlockDefinition>? BlockDefinitions;

        public bool BlockDefinitionCapHit;

        /// <summary>
        /// Divides by UnitScaleMm, read as millimetres per model unit: with UnitScaleMm 25.4,
        /// Mm(254) returns 10.
        /// </summary>
        public double Mm(double mm)
        {
            // Written as a negated comparison so that zero, negative and NaN scales all return the
            // input unchanged, with no division by zero.
            if (!(UnitScaleMm > 0.0))
            {
                return mm;
            }

            return mm / UnitScaleMm;
        }
    }

    public sealed class CadStageReport
    {
        public string Id;
        public string Op;
        public bool Ok;
        public long Ms;
        public string? Error;
        public string? Code;
        public JObject Metrics = new();
    }

    public sealed class CadInterpreterResult
    {
        public bool Ok;
        public string? Code;
        public string? Error;
        public string? FailedStageId;
        /// <summary>
        /// Initialised empty so callers can append without null checks.
        /// </summary>
        public List<CadStageReport> Stages = new();
        public List<CadPendingWrite> Writes = new();
        public CadCheckResult? Checks;
        public List<string> Warnings = new();
        public double OriginX;
        public double OriginY;
        public double ToleranceUsed;
        public long ElapsedMs;
        public int PlannedObjects;
        public double PlannedFootprintArea;
        public double PlannedPerimeter;
    }
}
