// Replacement for the outside RhinoMCPPlugin.Functions library, written from this project's callers: rhino_set_camera,
// which moves the active viewport's camera to a named preset framed on the scene's bounding box.
using System.Globalization;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace RhinoMCPPlugin.Functions
{
    internal static class SetCameraTool
    {
        private static readonly string[] Presets = { "street_eye", "aerial_34", "top", "front", "back", "left", "right" };

        /// <summary>
        /// Arguments: <c>preset</c> (street_eye, aerial_34, top, front, back, left, right); optional <c>view</c>
        /// (a view title, else the active view), <c>lens</c> (mm, perspective presets), <c>azimuth</c> (degrees from
        /// World +X in plan, perspective presets; default -45, front right).
        /// Result: <c>{success:true, message, preset, view, location:[x,y,z], target:[x,y,z], lens, parallel}</c>,
        /// or <c>{success:false, error}</c>.
        /// </summary>
        internal static JObject Run(JObject args)
        {
            string preset = (args["preset"] ?? args["name"])?.ToString()?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(preset) || Array.IndexOf(Presets, preset) < 0)
                return Fail("unknown or missing 'preset'; use one of: " + string.Join(", ", Presets));

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return Fail("no active Rhino document");
            string viewName = args["view"]?.ToString();
            RhinoView view = string.IsNullOrEmpty(viewName) ? doc.Views.ActiveView : doc.Views.Find(viewName, false);
            if (view == null) return Fail(string.IsNullOrEmpty(viewName) ? "no active view" : "view not found: " + viewName);
            RhinoViewport vp = view.ActiveViewport;

            BoundingBox box = doc.Objects.BoundingBox;
            if (!box.IsValid) return Fail("nothing to frame: the document has no objects");
            // A point or a flat box still gets a frame of some size.
            if (box.Diagonal.Length < 1e-6) box.Inflate(1.0);

            Point3d center = box.Center;
            double radius = 0.5 * box.Diagonal.Length;
            double azimuth = RhinoMath.ToRadians(Number(args["azimuth"]) ?? -45.0);
            var plan = new Vector3d(Math.Cos(azimuth), Math.Sin(azimuth), 0.0);

            switch (preset)
            {
                case "street_eye":
                {
                    double lens = Number(args["lens"]) is double l && l > 0 ? l : 24.0;
                    vp.ChangeToPerspectiveProjection(true, lens);
                    // Eye height 1.7 m in model units, above the bottom of the scene.
                    double eye = box.Min.Z + 1.7 * RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
                    var target = new Point3d(center.X, center.Y, box.Min.Z + 0.4 * (box.Max.Z - box.Min.Z));
                    // Far enough that the bounding sphere fits the narrower half angle of the lens.
                    double distance = 1.1 * radius / Math.Sin(Math.Atan(12.0 / lens));
                    var location = new Point3d(center.X + plan.X * distance, center.Y + plan.Y * distance, eye);
                    vp.SetCameraLocations(target, location);
                    vp.CameraUp = Vector3d.ZAxis;
                    break;
                }
                case "aerial_34":
                {
                    double lens = Number(args["lens"]) is double l && l > 0 ? l : 35.0;
                    vp.ChangeToPerspectiveProjection(true, lens);
                    // Looking down 35 degrees from the horizontal; the zoom then sets the distance.
                    double pitch = RhinoMath.ToRadians(35.0);
                    var toCamera = new Vector3d(plan.X * Math.Cos(pitch), plan.Y * Math.Cos(pitch), Math.Sin(pitch));
                    vp.SetCameraLocations(center, center + toCamera * (3.0 * radius));
                    vp.CameraUp = Vector3d.ZAxis;
                    vp.ZoomBoundingBox(box);
                    break;
                }
                default:
                {
                    Vector3d toCamera, up;
                    switch (preset)
                    {
                        case "top": toCamera = Vector3d.ZAxis; up = Vector3d.YAxis; break;
                        case "front": toCamera = -Vector3d.YAxis; up = Vector3d.ZAxis; break;
                        case "back": toCamera = Vector3d.YAxis; up = Vector3d.ZAxis; break;
                        case "left": toCamera = -Vector3d.XAxis; up = Vector3d.ZAxis; break;
                        default: toCamera = Vector3d.XAxis; up = Vector3d.ZAxis; break;
                    }
                    vp.ChangeToParallelProjection(true);
                    vp.SetCameraLocations(center, center + toCamera * (3.0 * radius));
                    vp.CameraUp = up;
                    vp.ZoomBoundingBox(box);
                    break;
                }
            }
            view.Redraw();

            string message = string.Format(CultureInfo.InvariantCulture,
                "Camera set to '{0}' in the '{1}' view: camera at {2}, looking at {3}{4}.",
                preset, view.Title, Format(vp.CameraLocation), Format(vp.CameraTarget),
                vp.IsParallelProjection ? ", parallel" : ", lens " + vp.Camera35mmLensLength.ToString("0.#", CultureInfo.InvariantCulture) + " mm");
            return new JObject
            {
                ["success"] = true,
                ["message"] = message,
                ["preset"] = preset,
                ["view"] = view.Title,
                ["location"] = ToArray(vp.CameraLocation),
                ["target"] = ToArray(vp.CameraTarget),
                ["lens"] = vp.Camera35mmLensLength,
                ["parallel"] = vp.IsParallelProjection,
            };
        }

        private static double? Number(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float) return token.Value<double>();
            return double.TryParse(token.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : (double?)null;
        }

        private static JArray ToArray(Point3d p) => new JArray(Math.Round(p.X, 4), Math.Round(p.Y, 4), Math.Round(p.Z, 4));

        private static string Format(Point3d p) =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", p.X, p.Y, p.Z);

        private static JObject Fail(string error) => new JObject { ["success"] = false, ["error"] = error };
    }
}
