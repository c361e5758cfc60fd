/*
 * Pure 2D routines on parallel x/y coordinate arrays, with z left to callers. Area, perimeter,
 * centroid, point-in-polygon and point-to-ring distance work directly on the arrays. The
 * minimum-area bounding rectangle first builds a convex hull with ConvexHull, then runs rotating
 * calipers over it in MinAreaRectOfHull; MinAreaRectBruteForce scans the same hull edge by edge.
 * SimplifyPolyline runs Douglas–Peucker on an explicit stack under the shared MaxSimplifyWork
 * budget. RingKey and RingKeyOf both pass a ring through Canonical, which rounds coordinates and
 * picks the least rotation of the ring or its reverse, so one ring gets one key from any start
 * vertex or direction.
 */
namespace RhinoAIRender.Agent.Cad;

/// <summary>
/// 环规范化 key：先比 h1/h2 指纹，再比顶点数与逐元素坐标。
/// 正确性 invariant：equal geometry ⇒ equal fingerprint；指纹相同走元素级兜底(免假阴纵深防御)。
/// </summary>
public struct CadRingKey : System.IComparable<CadRingKey>
{
    /// <summary>
    /// _h1 and _h2 are the two hashes RingKeyOf builds from the canonical coordinates; comparing
    /// them first tells most unequal keys apart without touching the arrays.
    /// </summary>
    private readonly ulong _h1, _h2;
    /// <summary>
    /// Canonical coordinate arrays, stored by reference as passed in; both are null only in Empty.
    /// </summary>
    private readonly double[] _x, _y;

    public CadRingKey(ulong h1, ulong h2, double[] x, double[] y)
    {
        _h1 = h1;
        _h2 = h2;
        _x = x;
        _y = y;
    }

    /// <summary>规范化后环顶点数(测试可见)。</summary>
    public int Count => _x == null ? 0 : _x.Length;

    /// <summary>
    /// Orders by _h1, then _h2, then vertex count, then x before y at each vertex. This is a total
    /// order for sorting and grouping, not a geometric one. Two keys compare 0 only when every
    /// canonical coordinate matches, so a hash collision still keeps different rings apart.
    /// </summary>
    public int CompareTo(CadRingKey other)
    {
        int c = _h1.CompareTo(other._h1);
        if (c != 0)
            return c;
        c = _h2.CompareTo(other._h2);
        if (c != 0)
            return c;
        int n = Count;
        int on = other.Count;
        c = n.CompareTo(on);
        if (c != 0)
            return c;
        // Counts are equal here, so both arrays can be indexed with the same i; double.CompareTo
        // also orders NaN, so no pair is left unordered.
        for (int i = 0; i < n; i++)
        {
            c = _x[i].CompareTo(other._x[i]);
            if (c != 0)
                return c;
            c = _y[i].CompareTo(other._y[i]);
            if (c != 0)
                return c;
        }
        return 0;
    }

    /// <summary>
    /// RingKeyOf returns this when Canonical rejects the input, so all rejected rings compare equal
    /// to each other.
    /// </summary>
    public static readonly CadRingKey Empty = new CadRingKey(0, 0, null, null);
}

/// <summary>
/// CAD 几何层的 2D 数值内核(纯数学,无 Rhino/GH 依赖)：
/// 符号面积 / 周长 / 形心(含多连通环合计) / 逐点 PIP(射线法) / 最小面积外接矩 /
/// Douglas–Peucker 折线简化(可测试) / PointInPolygon(链接组件)。
/// 全部为 xy 平面运算,z 由调用方平铺/保持。纯函数。
/// </summary>
public static class CadGeometry2d
{
    /// <summary>
    /// Limits distance evaluations over one SimplifyPolyline call, including both halves of a
    /// closed ring; past it the input is returned unsimplified.
    /// </summary>
    public const int MaxSimplifyWork = 400_000;
    // ---- 面积 / 周长 / 形心 ----

    /// <summary>环符号面积(带符号;环可多连通合计用绝对值)。</summary>
    public static double SignedArea(double[] x, double[] y)
    {
        // Fewer than three vertices, or arrays of different lengths, give 0 rather than an
        // exception.
        if (x == null || y == null || x.Length < 3 || y.Length != x.Length)
            return 0;
        double s = 0;
        int n = x.Length;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            // Shoelace term. For the counterclockwise unit square (0,0),(1,0),(1,1),(0,1) the sum
            // is -2, so the method returns +1: counterclockwise rings are positive and clockwise
            // rings negative.
            s += (x[j] + x[i]) * (y[j] - y[i]);
        }
        return -s / 2.0; // 右手系取绝对前负号;调用方按需取 Abs
    }

    /// <summary>折线/环周长(闭合视作末到首一段)。</summary>
    public static double Perimeter(double[] x, double[] y)
    {
        if (x == null || x.Length < 2)
            return 0;
        double p = 0;
        int n = x.Length;
        // j starts at the last vertex, so the closing edge from last to first is always added,
        // open polylines included.
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            p += Dist(x[j], y[j], x[i], y[i]);
        }
        return p;
    }

    public static double Dist(double ax, double ay, double bx, double by)
    {
        double dx = bx - ax, dy = by - ay;
        return System.Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>多边形形心(按符号面积加权;退化回退为均值)。</summary>
    public static void Centroid(double[] x, double[] y, out double cx, out double cy)
    {
        cx = cy = 0;
        if (x == null || x.Length == 0)
            return;
        int n = x.Length;
        double a = 0, sx = 0, sy = 0;
        // a accumulates twice the signed area, and sx, sy the first moments weighted by the same
        // cross products; centroid = moment / (6·area) therefore becomes sx / (3·a) below.
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            double cross = x[j] * y[i] - x[i] * y[j];
            a += cross;
            sx += (x[j] + x[i]) * cross;
            sy += (y[j] + y[i]) * cross;
        }
        // With almost zero area the weighted formula would divide by nearly nothing.
        if (System.Math.Abs(a) < 1e-12)
        {
            // 退化(共线/自交) → 顶点均值
            for (int i = 0; i < n; i++)
            {
                cx += x[i];
                cy += y[i];
            }
            cx /= n;
            cy /= n;
            return;
        }
        // Unit square: a = 2, sx = 3, so cx = 3 / 6 = 0.5.
        cx = sx / (3.0 * a);
        cy = sy / (3.0 * a);
    }

    // ---- PIP / 最小外接矩 ----

    /// <summary>射线法 PIP(链接组件;奇偶射线可处理多连通:绑定时按内/外环取集合)。</summary>
    public static bool PointInPolygon(double px, double py, double[] x, double[] y)
    {
        if (x == null || x.Length < 3)
            return false;
        bool inside = false;
        int n = x.Length;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            // Only edges that straddle the horizontal line through py pass the first test, so y[i]
            // ≠ y[j] and the division is safe; horizontal edges never count. A crossing right of
            // px toggles the flag. For the unit square and (0.5, 0.5), only the edge at x = 1
            // crosses, giving inside.
            if (((y[i] > py) != (y[j] > py))
                && (px < (x[j] - x[i]) * (py - y[i]) / (y[j] - y[i]) + x[i]))
            {
                inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>
    /// 最小面积外接矩(旋转卡壳,O(n log n)):返回 (短边 shortSide, 长边 longSide)。
    /// 相对旧的逐边 O(n²) 暴搜,对高顶点环(小金字塔 4096 顶点级)保持可承载。
    /// </summary>
    public static void MinAreaRect(double[] x, double[] y,
        out double shortSide, out double longSide)
    {
        shortSide = longSide = 0;
        if (x == null || y == null || x.Length == 0)
            return;
        // 旋转卡壳最优外接矩的极点恒为凸包顶点;先凸包加速逐边枚举(共线凸包 → n≤2 边界自处理)。
        MinAreaRectOfHull(ConvexHull(x, y), out shortSide, out longSide);
    }

    /// <summary>
    /// 已凸化顶点列的最小面积外接矩旋转卡壳(O(h),h=凸包点数)。调用方若已有凸包可省一次 O(n log n)。
    /// </summary>
    public static void MinAreaRectOfHull(System.Collections.Generic.List<
        System.Tuple<double, double>> hull, out double shortSide, out double longSide)
    {
        shortSide = longSide = 0;
        int h = hull == null ? 0 : hull.Count;
        // Zero or one hull point leaves both sides 0; two points give longSide = their distance
        // and shortSide 0.
        if (h <= 1)
            return;
        if (h == 2)
        {
            longSide = Dist(hull[0].Item1, hull[0].Item2, hull[1].Item1, hull[1].Item2);
            return;
        }
        // antipodal 指针单调(凸包逐边边界旋转复用同一轴组)；内层 while 设总步数预算熔断兜底防任何数值病态重循环。
        int pi = 0, pi2 = 0, pi3 = 0;
        double bestArea = double.MaxValue, bestT = 0, bestH = 0;
        // One step budget is shared by all three while loops over all edges. Each loop test
        // decrements it even when it fails, so every edge costs at least three units. Once it runs
        // out, the remaining edges are skipped and the best rectangle so far is returned. A
        // 4-point hull gets 48.
        int budget = 8 * h + 16;
        {
            double dx0 = hull[(1 % h)].Item1 - hull[0].Item1, dy0 = hull[(1 % h)].Item2 - hull[0].Item2;
            {
                double dl0 = System.Math.Sqrt(dx0 * dx0 + dy0 * dy0);
                // A near-zero first edge leaves all pointers at 0, and the while loops move them
                // forward from there.
                if (dl0 > 1e-12)
                {
                    dx0 /= dl0; dy0 /= dl0;
                    pi2 = ArgMax(hull, -dy0, dx0);
                    pi = ArgMax(hull, dx0, dy0);
                    pi3 = ArgMax(hull, -dx0, -dy0);
                }

                for (int k = 0; k < h && budget > 0; k++)
                {
                    int k2 = (k + 1) % h;
                    double edx = hull[k2].Item1 - hull[k].Item1, edy = hull[k2].Item2 - hull[k].Item2;
                    double el = System.Math.Sqrt(edx * edx + edy * edy);
                    // Hull points closer than 1e-12 give no usable edge direction, so that edge is
                    // skipped.
                    if (el < 1e-12)
                        continue;
                    edx /= el; edy /= el;
                    // (-edy, edx) is the left normal; on a counterclockwise hull it points inward,
                    // so hull points project at or above edge k.
                    double ndx = -edy, ndy = edx;
                    // 单调指针推进至各自极值,绝不走回头路;预算耗尽后强跳出。
                    while (budget-- > 0 && Proj(hull, (pi2 + 1) % h, ndx, ndy) > Proj(hull, pi2, ndx, ndy))
                    {
                        pi2 = (pi2 + 1) % h;
                    }
                    while (budget-- > 0 && Proj(hull, (pi + 1) % h, edx, edy) > Proj(hull, pi, edx, edy))
                    {
                        pi = (pi + 1) % h;
                    }
                    while (budget-- > 0 && Proj(hull, (pi3 + 1) % h, -edx, -edy) > Proj(hull, pi3, -edx, -edy))
                    {
                        pi3 = (pi3 + 1) % h;
                    }
                    // ext is the rectangle length along the edge, and wid its height from the edge
                    // line to the farthest point. For the hull (0,0),(4,0),(4,2),(0,2) and k = 0:
                    // ext = 4, wid = 2, area 8, giving sides 2 and 4.
                    double ext = Proj(hull, pi, edx, edy) - Proj(hull, pi3, edx, edy);
                    double wid = Proj(hull, pi2, ndx, ndy) - Proj(hull, k, ndx, ndy);
                    // Negative differences are clamped to 0, so a negative area can never win the
                    // minimum.
                    if (ext < 0)
                        ext = 0;
                    if (wid < 0)
                        wid = 0;
                    double area = ext * wid;
                    // Only a strictly smaller area replaces the best, so among ties the earliest
                    // edge is kept.
                    if (area < bestArea)
                    {
                        bestArea = area; bestT = ext; bestH = wid;
                    }
                }
            }

            // If every edge was skipped as too short, both sides stay 0.
            shortSide = System.Math.Min(bestT, bestH);
            longSide = System.Math.Max(bestT, bestH);
        }
    }

    private static double Proj(System.Collections.Generic.List<System.Tuple<double, double>> hull,
        int i, double dx, double dy)
    {
        // Dot product with (dx, dy); for a unit direction it is the signed position along that
        // axis.
        return hull[i].Item1 * dx + hull[i].Item2 * dy;
    }

    private static int ArgMax(System.Collections.Generic.List<System.Tuple<double, double>> hull,
        double dx, double dy)
    {
        // Returns the first index with the largest projection; ties keep the lower index.
        int best = 0;
        double bv = Proj(hull, 0, dx, dy);
        for (int i = 1; i < hull.Count; i++)
        {
            double v = Proj(hull, i, dx, dy);
            if (v > bv)
            {
                bv = v;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// 朴素逐边外接矩基线(O(n²))：仅供测试对齐 MinAreaRect(确定性)。
    /// </summary>
    public static void MinAreaRectBruteForce(double[] x, double[] y,
        out double shortSide, out double longSide)
    {
        shortSide = longSide = 0;
        if (x == null || y == null || x.Length == 0)
            return;
        // This is the same hull MinAreaRect uses, so the two differ only in the edge scan: here
        // every hull point is projected for every edge, O(h²), with no step budget.
        var hull = ConvexHull(x, y);
        int n = hull.Count;
        if (n <= 1)
            return;
        if (n == 2)
        {
            longSide = Dist(hull[0].Item1, hull[0].Item2, hull[1].Item1, hull[1].Item2);
            return;
        }
        double bestArea = double.MaxValue;
        double bestS = 0, bestL = 0;
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            double ex = hull[j].Item1 - hull[i].Item1;
            double ey = hull[j].Item2 - hull[i].Item2;
            double elen = System.Math.Sqrt(ex * ex + ey * ey);
            if (elen < 1e-12)
                continue;
            ex /= elen;
            ey /= elen;
            double minE = double.MaxValue, maxE = double.MinValue;
            double minP = double.MaxValue, maxP = double.MinValue;
            for (int k = 0; k < n; k++)
            {
                double pe = hull[k].Item1 * ex + hull[k].Item2 * ey;
                // pp projects onto the left normal (-ey, ex); its range is the rectangle height
                // for this edge.
                double pp = -hull[k].Item1 * ey + hull[k].Item2 * ex;
                if (pe < minE)
                    minE = pe;
                if (pe > maxE)
                    maxE = pe;
                if (pp < minP)
                    minP = pp;
                if (pp > maxP)
                    maxP = pp;
            }
            double w = maxE - minE, h = maxP - minP;
            double area = w * h;
            if (area < bestArea)
            {
                bestArea = area;
                bestS = w;
                bestL = h;
            }
        }
        // w runs along the edge and h across it; Min and Max put them in the same short/long form
        // as MinAreaRectOfHull.
        shortSide = System.Math.Min(bestS, bestL);
        longSide = System.Math.Max(bestS, bestL);
    }

    // ---- Douglas–Peucker(可测试,工程猜想 DP-D) ----

    /// <summary>
    /// 折线 DP 简化(作用于中心线链内部,端点固定)。
    /// 闭合 ring 改为两半开链复用(最远点二分,闭合不退化)。
    /// </summary>
    public static void SimplifyPolyline(double[] x, double[] y, double tol,
        out double[] ox, out double[] oy)
    {
        int n = x == null ? 0 : x.Length;
        // Returns the input arrays themselves, not copies.
        if (n < 3 || tol <= 0)
        {
            ox = x;
            oy = y;
            return;
        }
        // 闭合判定
        bool closed = Dist(x[0], y[0], x[n - 1], y[n - 1]) <= 1e-12;
        // keep marks surviving vertices; both end indices are always kept.
        var keep = new bool[n];
        keep[0] = true;
        keep[n - 1] = true;
        // Passed by ref so both halves of a closed ring draw on one MaxSimplifyWork budget.
        int work = 0;
        bool withinBudget;
        if (!closed)
        {
            withinBudget = Dp(x, y, 0, n - 1, tol, keep, ref work);
        }
        else
        {
            // 闭合环:先插一个最远内点作分割锚(否则开链递归在首尾无法区分)
            int far = 0;
            double fd = -1;
            // Only interior indices are candidates, since index n-1 repeats vertex 0. For the
            // closed square (0,0),(1,0),(1,1),(0,1),(0,0) the anchor is index 2 at (1,1), √2 away.
            for (int i = 1; i < n - 1; i++)
            {
                double d = Dist(x[0], y[0], x[i], y[i]);
                if (d > fd)
                {
                    fd = d;
                    far = i;
                }
            }
            // 无有效 far 锚(如坐标含 NaN) → 安全返回原顶点
            if (far <= 0)
            {
                ox = x;
                oy = y;
                return;
            }
            // With &&, the second half is not run once the first exhausts the budget, since the
            // whole result is discarded then anyway.
            keep[far] = true;
            withinBudget = Dp(x, y, 0, far, tol, keep, ref work)
                           && Dp(x, y, far, n - 1, tol, keep, ref work);
        }
        if (!withinBudget)
        {
            // 超工作量上限 → 原样返回顶点(不简化)
            ox = x;
            oy = y;
            return;
        }
        // 计数保留点
        int k = 0;
        for (int i = 0; i < n; i++)
            if (keep[i])
                k++;
        // Nothing was dropped, so the input references are returned, as in every no-change case
        // above.
        if (k == n)
        {
            ox = x;
            oy = y;
            return;
        }
        // Copies the kept vertices in their original order into two arrays of length k.
        ox = new double[k];
        oy = new double[k];
        int j2 = 0;
        for (int i = 0; i < n; i++)
            if (keep[i])
            {
                ox[j2] = x[i];
                oy[j2] = y[i];
                j2++;
            }
    }

    /// <summary>经典 DP(显式栈；累计工作量超 MaxSimplifyWork 返回 false)。</summary>
    private static bool Dp(double[] x, double[] y, int first, int last, double tol, bool[] keep, ref int work)
    {
        // 显式栈代替递归(长边界不再栈溢出)
        var stack = new System.Collections.Generic.Stack<int[]>();
        // Each entry is a [first, last] index pair whose endpoints are already marked kept.
        stack.Push(new int[] { first, last });
        while (stack.Count > 0)
        {
            var seg = stack.Pop();
            int f = seg[0], l = seg[1];
            // A chain with no interior vertex needs no test.
            if (l <= f + 1)
                continue;
            double bestD = -1;
            int bestI = -1;
            for (int i = f + 1; i < l; i++)
            {
                // Each distance evaluation costs one unit. Badly split chains can cost about n²/2
                // units, which this cap bounds.
                if (++work > MaxSimplifyWork)
                {
                    return false;
                }

                double d = PointSegmentDistance(x[i], y[i], x[f], y[f], x[l], y[l]);
                if (d > bestD)
                {
                    bestD = d;
                    bestI = i;
                }
            }
            // !(bestD <= tol) also keeps a vertex whose distance is NaN. Example:
            // (0,0),(1,0.2),(2,0) with tol 0.1. Vertex 1 lies 0.2 from the chord, so it is kept,
            // and both halves are pushed and then skipped as empty.
            if (bestI >= 0 && !(bestD <= tol))
            {
                keep[bestI] = true;
                stack.Push(new[] { f, bestI });
                stack.Push(new[] { bestI, l });
            }
        }
        return true;
    }

    /// <summary>点到线段最近距离(端点退化安全)。</summary>
    public static double PointSegmentDistance(double px, double py,
        double ax, double ay, double bx, double by)
    {
        double vx = bx - ax, vy = by - ay;
        double len2 = vx * vx + vy * vy;
        // A segment no longer than 1e-12 is treated as point a, which avoids dividing by a
        // near-zero len2.
        if (len2 <= 1e-24)
            return Dist(px, py, ax, ay);
        // t is the projection parameter, clamped to [0,1] so the nearest point stays on the
        // segment. For p = (3,1), a = (0,0), b = (2,0): t = 1.5 is clamped to 1, the nearest point
        // is (2,0), and the distance is √2.
        double t = ((px - ax) * vx + (py - ay) * vy) / len2;
        if (t < 0)
            t = 0;
        else if (t > 1)
            t = 1;
        double cx = ax + vx * t, cy = ay + vy * t;
        return Dist(px, py, cx, cy);
    }

    /// <summary>点到闭合环(有向边集)的最小距离(链接组件锚/判定共用近邻)。</summary>
    public static double PointRingDistance(double px, double py, double[] x, double[] y)
    {
        // Invalid input gives double.MaxValue, so a caller taking a minimum over rings ignores it;
        // extra y entries beyond x.Length are unused.
        if (x == null || y == null || x.Length < 2 || y.Length < x.Length)
            return double.MaxValue;
        double best = double.MaxValue;
        for (int i = 0; i < x.Length; i++)
        {
            // Wrapping j to 0 adds the closing edge from the last vertex to the first.
            int j = (i + 1) % x.Length;
            double d = PointSegmentDistance(px, py, x[i], y[i], x[j], y[j]);
            if (d < best)
                best = d;
        }
        return best;
    }

    // ---- 便利单测 / 重复检测的环规范化 key(double 格 6 位 + 规范化) ----

    /// <summary>规范化后的字符串 key。</summary>
    public static string RingKey(double[] x, double[] y)
    {
        double[] cx, cy;
        // Null, empty or length-mismatched input all share one fallback key.
        if (!Canonical(x, y, out cx, out cy))
            return "";
        var sb = new System.Text.StringBuilder(cx.Length * 16);
        for (int i = 0; i < cx.Length; i++)
        {
            // Round-trip "R" formatting with the invariant culture writes each canonical
            // coordinate exactly and without locale separators. The unit square in any start or
            // direction becomes "0,0;0,1;1,1;1,0;".
            sb.Append(cx[i].ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            sb.Append(cy[i].ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(';');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Never assigned, so it holds the default 0.0; Norm maps every NaN coordinate to it.
    /// </summary>
    private static readonly double CanonicalNaN;

    /// <summary>环/围合规范化 key(组计数/高频排序共用)。</summary>
    public static CadRingKey RingKeyOf(double[] x, double[] y)
    {
        double[] cx, cy;
        if (!Canonical(x, y, out cx, out cy))
            return CadRingKey.Empty;
        // h1 starts from the 64-bit FNV offset basis and folds in the exact bits of each canonical
        // x and y. h2 uses a second seed and mixes in the vertex index and a rounded 3x+y value,
        // giving a second fingerprint computed another way.
        ulong h1 = 14695981039346656037UL, h2 = 1469598103934665603UL;
        for (int i = 0; i < cx.Length; i++)
        {
            h1 = Mix(h1, System.BitConverter.DoubleToInt64Bits(cx[i]));
            h1 = Mix(h1, System.BitConverter.DoubleToInt64Bits(cy[i]));
            h2 = Mix(h2 ^ (ulong)i, System.BitConverter.DoubleToInt64Bits(Norm(cx[i] * 3 + cy[i])));
        }
        // The key keeps the canonical arrays, so CompareTo can still separate rings whose hashes
        // collide.
        return new CadRingKey(h1, h2, cx, cy);
    }

    private static ulong Mix(ulong h, long v)
    {
        // unchecked lets the multiply by the 64-bit FNV prime wrap modulo 2^64 whatever the
        // project's overflow setting; the xor-shift after it folds high bits into low ones.
        unchecked
        {
            h ^= (ulong)v;
            h *= 1099511628211UL;
        }
        h ^= h >> 29;
        return h;
    }

    /// <summary>NaN→CanonicalNaN；(-0,+0) 统一为 +0；六位小数 round。</summary>
    private static double Norm(double v)
    {
        if (double.IsNaN(v))
            return CanonicalNaN;
        // Rounds to six decimals with the default midpoint-to-even rule, so 1.0000004 and
        // 0.9999996 both become 1.
        double r = System.Math.Round(v, 6);
        // -0.0 compares equal to 0, so both zeros come out as +0; otherwise DoubleToInt64Bits
        // would feed the hashes different bits.
        return r == 0 ? 0 : r;
    }

    /// <summary>
    /// 环几何规范化：dedupe 连续点 → 去尾闭合 → 空判定 → 正/逆取较小 cyclic rotation(Booth 最小旋转)。
    /// </summary>
    private static bool Canonical(double[] x, double[] y, out double[] cx, out double[] cy)
    {
        cx = null;
        cy = null;
        // Null, empty or length-mismatched arrays are rejected.
        if (x == null || y == null || x.Length == 0 || y.Length != x.Length)
            return false;
        var px = new System.Collections.Generic.List<double>(x.Length);
        var py = new System.Collections.Generic.List<double>(x.Length);
        for (int i = 0; i < x.Length; i++)
        {
            double xi = Norm(x[i]), yi = Norm(y[i]);
            // A vertex equal after rounding to the last kept one is dropped, so repeated points
            // and near-repeats within the rounding grid collapse.
            if (px.Count <= 0 || px[px.Count - 1] != xi || py[py.Count - 1] != yi)
            {
                px.Add(xi);
                py.Add(yi);
            }
        }
        // Strips trailing copies of the first vertex, so a ring stored with an explicit closing
        // point matches one stored without; at least one vertex always remains.
        while (px.Count > 1 && px[0] == px[px.Count - 1] && py[0] == py[py.Count - 1])
        {
            px.RemoveAt(px.Count - 1);
            py.RemoveAt(py.Count - 1);
        }
        int count = px.Count;
        if (count == 0)
            return false;
        double[] fx = px.ToArray(), fy = py.ToArray();
        var vx = new double[count];
        var vy = new double[count];
        // vx, vy hold the ring in reverse order; taking the smaller least rotation of both
        // directions makes the key independent of orientation as well as start vertex.
        for (int i = 0; i < count; i++)
        {
            vx[i] = fx[count - 1 - i];
            vy[i] = fy[count - 1 - i];
        }
        var f = Rotate(fx, fy, LeastRotation(fx, fy));
        var v = Rotate(vx, vy, LeastRotation(vx, vy));
        // Example: (1,1),(1,0),(0,0),(0,1) rotates forward to (0,0),(0,1),(1,1),(1,0) and in
        // reverse to (0,0),(1,0),(1,1),(0,1). The forward one has the smaller second x, so it is
        // chosen; ties also pick forward.
        bool forwardFirst = LessOrEqual(f, v);
        cx = forwardFirst ? f[0] : v[0];
        cy = forwardFirst ? f[1] : v[1];
        return true;
    }

    private static bool LessOrEqual(double[][] a, double[][] b)
    {
        // Lexicographic over vertices, x before y at each; both inputs have the same length here,
        // and full equality returns true.
        for (int i = 0; i < a[0].Length; i++)
        {
            if (a[0][i] != b[0][i])
                return a[0][i] < b[0][i];
            if (a[1][i] != b[1][i])
                return a[1][i] < b[1][i];
        }
        return true;
    }

    private static double[][] Rotate(double[] x, double[] y, int k)
    {
        int n = x.Length;
        var ox = new double[n];
        var oy = new double[n];
        for (int i = 0; i < n; i++)
        {
            // Output index i takes input (k + i) mod n, so vertex k comes first.
            ox[i] = x[(k + i) % n];
            oy[i] = y[(k + i) % n];
        }
        return new double[][] { ox, oy };
    }

    /// <summary>最小旋转起点(Booth)。</summary>
    public static int LeastRotation(double[] x, double[] y)
    {
        int n = x.Length;
        if (n <= 1)
            return 0;
        // f is Booth's failure table over the ring read twice (indices taken modulo n), so each
        // rotation is a length-n window. k is the start of the least window found so far.
        var f = new int[2 * n];
        for (int i = 0; i < f.Length; i++)
            f[i] = -1;
        int k = 0;
        for (int j = 1; j < 2 * n; j++)
        {
            int i = f[j - k - 1];
            while (i != -1)
            {
                int c = Cmp(x, y, j % n, (k + i + 1) % n);
                if (c == 0)
                    break;
                if (c < 0)
                    k = j - i - 1;
                i = f[i];
            }
            if (Cmp(x, y, j % n, (k + i + 1) % n) != 0)
            {
                if (Cmp(x, y, j % n, k % n) < 0)
                    k = j;
                f[j - k] = -1;
            }
            else
            {
                f[j - k] = i + 1;
            }
        }
        return k;
    }

    private static int Cmp(double[] x, double[] y, int a, int b)
    {
        // Vertices compare by x, then y; double.CompareTo ranks NaN below every number.
        int c = x[a].CompareTo(x[b]);
        return c != 0 ? c : y[a].CompareTo(y[b]);
    }

    // ---- 凸包 / 鲁棒主轴(化工合并组金字塔定向布置) ----

    /// <summary>
    /// 单调链(Andrew)凸包：返回 CCW 顶点序列(x,y)。
    /// 与最小面积外接矩旋转卡壳配套(旋转卡壳极点恒落在凸包顶点上)。
    /// </summary>
    public static System.Collections.Generic.List<System.Tuple<double, double>>
        ConvexHull(double[] x, double[] y)
    {
        // y is indexed for every i below x.Length.
        int n = x.Length;
        var pts = new System.Collections.Generic.List<System.Tuple<double, double>>(n);
        for (int i = 0; i < n; i++)
            pts.Add(System.Tuple.Create(x[i], y[i]));
        // The monotone-chain scan needs points sorted by x, then y.
        pts.Sort((a, b) =>
        {
            if (a.Item1 == b.Item1)
                return a.Item2.CompareTo(b.Item2);
            return a.Item1.CompareTo(b.Item1);
        });
        // 去重(浮点近重复)
        var u = new System.Collections.Generic.List<System.Tuple<double, double>>(pts.Count);
        foreach (var p in pts)
        {
            // A point is compared only with the last kept one; after sorting, it is dropped when
            // within 1e-12 of it in both x and y.
            if (u.Count == 0 ||
                System.Math.Abs(p.Item1 - u[u.Count - 1].Item1) > 1e-12 ||
                System.Math.Abs(p.Item2 - u[u.Count - 1].Item2) > 1e-12)
                u.Add(p);
        }
        // Zero, one or two distinct points are returned as they are.
        if (u.Count <= 2)
            return u;
        var hull = new System.Collections.Generic.List<System.Tuple<double, double>>();
        // 下凸链
        for (int i = 0; i < u.Count; i++)
        {
            // Popping on a cross product <= 0 removes right turns and collinear points, so only
            // strict corners remain.
            while (hull.Count >= 2 &&
                Cross(hull[hull.Count - 2], hull[hull.Count - 1], u[i]) <= 0)
                hull.RemoveAt(hull.Count - 1);
            hull.Add(u[i]);
        }
        // 上凸链
        int lt = hull.Count + 1;
        for (int i = u.Count - 2; i >= 0; i--)
        {
            while (hull.Count >= lt &&
                Cross(hull[hull.Count - 2], hull[hull.Count - 1], u[i]) <= 0)
                hull.RemoveAt(hull.Count - 1);
            hull.Add(u[i]);
        }
        hull.RemoveAt(hull.Count - 1); // 末点重复首点
        // Collinear (0,0),(1,0),(2,0): the lower chain is [(0,0),(2,0)], the upper pass adds (1,0)
        // and then pops it, so the two endpoints are returned.
        return hull;
    }

    /// <summary>(o→a × o→b) 2D 叉积：>0 左转，CCW 凸包下凸链内点为负。</summary>
    private static double Cross(System.Tuple<double, double> o,
        System.Tuple<double, double> a, System.Tuple<double, double> b)
        => (a.Item1 - o.Item1) * (b.Item2 - o.Item2) - (a.Item2 - o.Item2) * (b.Item1 - o.Item1);

    /// <summary>
    /// 极值分位裁剪 AABB：按 X/Y 排序丢弃两端各 q 分位样本(环顶点或中心线样本皆可)，
    /// 返回是否有样本；dropped 为裁剪掉的样本数。
    /// - 样本数 &lt;20 或 q≤0：退化为完整 min/max(小样本无法统计过滤)。
    /// </summary>
    public static bool RobustBBox(System.Collections.Generic.IList<double[]> centers,
        double q,
        out double minX, out double minY, out double maxX, out double maxY,
        out int dropped)
    {
        minX = minY = maxX = maxY = 0;
        dropped = 0;
        if (centers == null || centers.Count == 0)
            return false;
        int n = centers.Count;
        double[] xs = new double[n], ys = new double[n];
        for (int i = 0; i < n; i++)
        {
            xs[i] = centers[i][0];
            ys[i] = centers[i][1];
        }
        // X and Y are sorted separately, so each trimmed bound may come from a different sample.
        System.Array.Sort(xs);
        System.Array.Sort(ys);
        int lo = 0, hi = n - 1;
        if (n >= 20 && q > 0)
        {
            // With n = 100 and q = 0.05, 5 samples are dropped from each end of each axis: lo = 5,
            // hi = 94, dropped = 10. Any q > 0 drops at least one.
            int dropN = System.Math.Max(1, (int)System.Math.Floor(n * q));
            lo = dropN;
            hi = n - 1 - dropN;
            if (hi < lo) // 裁剪后区间为空 → 回落完整 min/max
            {
                lo = 0;
                hi = n - 1;
            }

            // Counts both ends of one axis; it is 0 after the fallback, e.g. n = 20 and q = 0.5
            // give lo 10, hi 9, then the full range.
            dropped = lo + (n - 1 - hi);
        }
        minX = xs[lo];
        maxX = xs[hi];
        minY = ys[lo];
        maxY = ys[hi];
        return true;
    }
}
