/*
 * Holds the report and the settings for one CadHygiene.Run pass. Run fills CadHygieneResult as it
 * filters curves, shifts them by Origin and picks a tolerance. It reads CadHygieneOptions for the
 * layer filter, tolerance bounds, simplification, border dropping, caps and the abort callback.
 */
namespace RhinoAIRender.Agent.Cad;

using System;
using System.Collections.Generic;

/// <summary>一次卫生处理的报告(区分各类过滤原因)。</summary>
public sealed class CadHygieneResult
{
    /// <summary>输入曲线条数(过滤前)。</summary>
    public int CurvesIn;

    /// <summary>被过滤的曲线数。</summary>
    public int CurvesDropped;

    /// <summary>输入总段数(展平后)。</summary>
    public int SegmentsIn;

    /// <summary>输出段数。</summary>
    public int SegmentsOut;

    /// <summary>段级重复剔除数。</summary>
    public int DuplicatesDropped;

    /// <summary>过短段剔除数。</summary>
    public int TinyDropped;

    /// <summary>零长度剔除数。</summary>
    public int ZeroLengthDropped;

    public int SheetBorderExcluded;
    public int HatchBoundariesUsed;
    public int HatchBoundariesSkipped;
    public double ZFlattenedMax;
    public int ZNonZeroCurves;
    public double ToleranceChosen;
    public double NearestP05;
    public double NearestP25;
    public string NearestStopReason;
    public bool ToleranceWasAdaptive;
    /// <summary>
    /// Set when Run stops early, with BudgetReason "aborted", "curves" or "segments".
    /// </summary>
    public bool BudgetExceeded;
    public string BudgetReason;
    public CadSegmentSet Set = new();
    public double[] Origin = new double[2];
}

/// <summary>CAD 卫生处理选项。</summary>
public sealed class CadHygieneOptions
{
    public HashSet<string>? Layers;
    public bool FlattenZ = true;
    public bool IncludeHatchBoundaries;
    /// <summary>
    /// When null, Run picks twice the P05 nearest-endpoint distance, clamped to
    /// MinTolerance..MaxTolerance.
    /// </summary>
    public double? Tolerance;
    public double MinTolerance = 0.5;
    public double MaxTolerance = 20;
    public bool Dedupe = true;
    public double MinSegmentLength;
    public double SimplifyFactor = 0.5;
    public bool DropSheetBorder = true;
    public double SheetBorderAreaRatio = 0.4;
    public double SheetBorderSpanRatio = 0.6;
    public int MaxSegments = 400_000;
    public int MaxCurves = 400_000;
    public Func<bool>? Abort;
}
