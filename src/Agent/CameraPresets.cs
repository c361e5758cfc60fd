using Rhino.Geometry;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Built-in cameras for the <c>set_camera</c> agent tool: street-level eye, 3/4 aerial, and
    /// the orthographic views.
    /// </summary>
    internal enum CameraPreset
    {
        StreetEye,
        Aerial34,
        Top,
        Front,
        Back,
        Left,
        Right,
    }

    internal static class CameraPresets
    {
        /// <summary>Adult human eye height in meters; scaled by units-per-meter at solve time.</summary>
        internal const double DefaultEyeHeightMeters = 1.7;

        /// <summary>Default lens for the street-eye view. The caller's `lens` param overrides.</summary>
        internal const double DefaultStreetLensMm = 24.0;

        /// <summary>Default lens for the 3/4 aerial view; `lens` still overrides.</summary>
        internal const double DefaultAerialLensMm = 35.0;

        /// <summary>Default lens for the orthographic views, also used for a non-positive lens.</summary>
        internal const double DefaultOrthoLensMm = 50.0;

        /// <summary>
        /// Example: halfExtent 10 with a 50 mm lens: tan = 12/50 = 0.24, distance = 10 * 1.15 /
        /// 0.24 ≈ 47.9.
        /// </summary>
        internal const double FitMargin = 1.15; // 15% breathing room around the framed bbox

        internal const double StreetLookAtFraction = 0.40; // default aim height on the building mass (0=base)

        /// <summary>Default plan azimuth of the camera around the mass, measured from World +X.</summary>
        internal const double DefaultAzimuthDeg = 45.0;

        /// <summary>Aerial 3/4 pitch from horizontal.</summary>
        internal const double AerialPitchDeg = 35.0;

        /// <summary>Parse a preset name into the enum. Case-insensitive, returns false for
        /// unknown names.</summary>
        internal static bool TryParse(string raw, out CameraPreset preset)
        {
            preset = default;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            switch (raw.Trim().ToLowerInvariant())
            {
                case "street_eye":  preset = CameraPreset.StreetEye; return true;
                case "aerial_34":   preset = CameraPreset.Aerial34; return true;
                case "top":         preset = CameraPreset.Top; return true;
                case "front":       preset = CameraPreset.Front; return true;
                case "back":        preset = CameraPreset.Back; return true;
                case "left":        preset = CameraPreset.Left; return true;
                case "right":       preset = CameraPreset.Right; return true;
                default:            return false;
            }
        }

        /// <summary>Vertical half-angle (rad) of a camera from its 35 mm lens length
        /// (24 mm tall gate -> half-height 12 mm).</summary>
        internal static double HalfFovRadians(double lensMm)
        {
            // Also catches NaN, because !(NaN > 0) is true.
            if (!(lensMm > 0)) lensMm = DefaultOrthoLensMm;
            // Example: 24 mm gives atan(0.5) ≈ 26.6° half-angle; 50 mm ≈ 13.5°.
            return System.Math.Atan((12.0 / lensMm));
        }

        /// <summary>Distance from the camera that places <paramref name="halfExtent"/> (document
        /// units) at the viewport edge, times FitMargin.</summary>
        internal static double DistanceToFit(double halfExtent, double lensMm)
        {
            double tan = System.Math.Tan(HalfFovRadians(lensMm));
            // Only reached for extremely long lenses; the fit then ignores the lens.
            if (!(tan > 1e-9)) return halfExtent * FitMargin; // degenerate lens
            return halfExtent * FitMargin / tan;
        }

        /// <summary>Compute the camera for a preset against the World bbox (document units).
        /// Street eye: camera at eye height, aimed at a fraction of the mass height, distance
        /// fitted to the height around the aim point and at least the footprint radius.
        /// Aerial 3/4: camera pitched up by <see cref="AerialPitchDeg"/>, distance fitted to half the
        /// bbox diagonal. Orthographic views: parallel, along the axis, distance fitted to half the
        /// bbox diagonal. azimuthDeg rotates the perspective cameras around the mass in plan
        /// (0 puts the camera on +X); distanceFactor, lens, and eyeHeight override the defaults
        /// when positive.</summary>
        internal static CameraSolution Solve(CameraPreset preset, BoundingBox box,
            double unitsPerMeter,
            double? eyeHeight, double? lensMm, double? distanceFactor, double? azimuthDeg,
            string lookAt = null)
        {
            // NaN or non-positive units fall back to 1, meaning eye height is taken as in meters.
            if (!(unitsPerMeter > 0)) unitsPerMeter = 1.0;
            double factor = distanceFactor.HasValue && distanceFactor.Value > 0 ? distanceFactor.Value : 1.0;

            Point3d center = box.Center;
            double zMin = box.Min.Z;
            double zMax = box.Max.Z;
            // Floor keeps a flat box from giving a zero frame height.
            double height = System.Math.Max(zMax - zMin, 1e-9);
            double width = box.Max.X - box.Min.X;
            double depth = box.Max.Y - box.Min.Y;
            double halfFootprint = 0.5 * System.Math.Sqrt(width * width + depth * depth);
            const double streetBounds = 0.5;
            double boundsRadius = streetBounds * box.Diagonal.Length;
            // Covers an empty or degenerate box so the fitted distances stay positive.
            if (!(boundsRadius > 0)) boundsRadius = 1.0;

            // Plan direction from the mass center to the camera.
            double azimuthRad = (azimuthDeg ?? DefaultAzimuthDeg) * System.Math.PI / 180.0;
            double cosAz = System.Math.Cos(azimuthRad);
            double sinAz = System.Math.Sin(azimuthRad);

            switch (preset)
            {
                case CameraPreset.StreetEye:
                {
                    double lens = lensMm.HasValue && lensMm.Value > 0 ? lensMm.Value : DefaultStreetLensMm;
                    // An explicit eyeHeight is already in document units and is not scaled; only
                    // the default is scaled.
                    double eyeZ = eyeHeight.HasValue && eyeHeight.Value > 0
                        ? eyeHeight.Value
                        : DefaultEyeHeightMeters * (unitsPerMeter > 0 ? unitsPerMeter : 1.0);
                    double lookFrac = LookAtFraction(lookAt, StreetLookAtFraction);
                    double targetZ = zMin + lookFrac * height;
                    double above = zMax - targetZ, below = targetZ - zMin;
                    // The larger of the spans above and below the aim point is fitted, so the
                    // whole height stays in view around an off-center target.
                    double frustumRadius = System.Math.Max(above, below);
                    double distance = DistanceToFit(frustumRadius, lens);
                    // Keep wide, low masses framed on their footprint.
                    distance = System.Math.Max(distance, halfFootprint * FitMargin);
                    distance *= factor;
                    // Eye height is measured from the bottom of the box, not from world zero.
                    Point3d targetLockedEye = new Point3d(center.X + distance * cosAz, center.Y + distance * sinAz, zMin + eyeZ);
                    return new CameraSolution
                    {
                        Location = targetLockedEye,
                        Target = new Point3d(center.X, center.Y, targetZ),
                        Up = Vector3d.ZAxis,
                        LensMm = lens,
                        Parallel = false,
                        FrameByBoundingBox = false,
                    };
                }
                case CameraPreset.Aerial34:
                {
                    double lens = lensMm.HasValue && lensMm.Value > 0 ? lensMm.Value : DefaultAerialLensMm;
                    double lookFrac = LookAtFraction(lookAt, 0.5);
                    Point3d aerialTarget = new Point3d(center.X, center.Y, zMin + lookFrac * height);
                    // Example: radius 20 at 35 mm: tan ≈ 0.343, distance ≈ 20 * 1.15 / 0.343 ≈
                    // 67.1; the camera then sits ≈ 55.0 out and ≈ 38.5 up.
                    double distance = DistanceToFit(boundsRadius, lens) * factor;
                    // Split the distance into horizontal offset and height by the pitch.
                    double pitchRad = AerialPitchDeg * System.Math.PI / 180.0;
                    double horizOffset = distance * System.Math.Cos(pitchRad);
                    Point3d aerialLoc = new Point3d(aerialTarget.X + horizOffset * cosAz, aerialTarget.Y + horizOffset * sinAz, aerialTarget.Z + distance * System.Math.Sin(pitchRad));
                    return new CameraSolution
                    {
                        Location = aerialLoc,
                        Target = aerialTarget,
                        Up = Vector3d.ZAxis,
                        LensMm = lens,
                        Parallel = false,
                        FrameByBoundingBox = false,
                    };
                }
                default:
                {
                    // The straight views: parallel, along the axis, framed on the bbox.
                    double lens = lensMm.HasValue && lensMm.Value > 0 ? lensMm.Value : DefaultOrthoLensMm;
                    // The azimuth is ignored for these views; only the axis sets the direction.
                    double dist = DistanceToFit(boundsRadius, lens) * factor;
                    Vector3d dir, up;
                    switch (preset)
                    {
                        // Top looks down -Z, so up must be Y; Z would be parallel to the view
                        // direction.
                        case CameraPreset.Top:   dir = Vector3d.ZAxis;    up = Vector3d.YAxis;  break;
                        case CameraPreset.Front: dir = -Vector3d.YAxis;   up = Vector3d.ZAxis;  break;
                        case CameraPreset.Back:  dir = Vector3d.YAxis;    up = Vector3d.ZAxis;  break;
                        case CameraPreset.Left:  dir = -Vector3d.XAxis;   up = Vector3d.ZAxis;  break;
                        // Any preset other than the four named ones falls here, as Right.
                        default:                 dir = Vector3d.XAxis;    up = Vector3d.ZAxis;  break; // Right
                    }
                    return new CameraSolution
                    {
                        Location = center + dir * dist,
                        Target = center,
                        Up = up,
                        LensMm = lens,
                        Parallel = true,
                        FrameByBoundingBox = true,
                    };
                }
            }
        }

        // Aim keywords: base / center / top. Anything unrecognized (or absent) keeps the shot's default.
        private static double LookAtFraction(string lookAt, double fallback)
        {
            if (string.IsNullOrWhiteSpace(lookAt)) return fallback;
            switch (lookAt.Trim().ToLowerInvariant())
            {
                case "base":   return 0.0;
                case "top":    return 1.0;
                case "center": return 0.5;
                default:       return fallback;
            }
        }
    }
}
