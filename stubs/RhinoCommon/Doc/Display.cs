// Stand-in for RhinoCommon (Rhino 8): views, viewports with a plain camera (perspective from a 35 mm lens, or
// parallel), frustum visibility, zooming, and the view table with Top/Front/Right/Perspective, written for this
// project's callers.
using System.Collections;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    [Flags]
    public enum ViewTypeFilter
    {
        None = 0,
        Model = 1,
        Page = 2,
        UVEditor = 4,
        BlockEditor = 8,
        ModelStyleViews = Model | UVEditor | BlockEditor,
        All = Model | Page | UVEditor | BlockEditor
    }

    public class RhinoViewport
    {
        private Point3d _location;
        private Point3d _target;
        private Vector3d _direction;
        private Vector3d _up;

        internal RhinoViewport(RhinoView view, string name, Point3d location, Point3d target, Vector3d up, bool parallel)
        {
            ParentView = view;
            Name = name;
            IsParallelProjection = parallel;
            CameraUp = up;
            SetCameraLocations(target, location);
        }

        public RhinoView ParentView { get; }

        public Guid Id { get; } = Guid.NewGuid();

        public string Name { get; set; }

        public Size Size { get; set; } = new Size(800, 600);

        public Point3d CameraLocation => _location;

        public Point3d CameraTarget => _target;

        public Vector3d CameraDirection => _direction;

        public Vector3d CameraUp
        {
            get => _up;
            set
            {
                var u = value;
                if (u.Unitize()) _up = u;
            }
        }

        public double Camera35mmLensLength { get; set; } = 50.0;

        public bool IsParallelProjection { get; private set; }

        public bool IsPerspectiveProjection => !IsParallelProjection;

        /// <summary>Parallel projection: half the height of the visible area, in model units.</summary>
        internal double ParallelHalfHeight { get; set; } = 60.0;

        public bool ChangeToParallelProjection(bool symmetricFrustum)
        {
            IsParallelProjection = true;
            return true;
        }

        public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength)
        {
            IsParallelProjection = false;
            if (lensLength > 0) Camera35mmLensLength = lensLength;
            return true;
        }

        /// <summary>Places the camera at cameraLocation looking at targetLocation.</summary>
        public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            var dir = targetLocation - cameraLocation;
            if (!dir.Unitize()) return;
            _location = cameraLocation;
            _target = targetLocation;
            _direction = dir;
        }

        /// <summary>Moves the camera; with updateTargetLocation the direction is kept and the target moves along,
        /// otherwise the camera turns to the target.</summary>
        public void SetCameraLocation(Point3d cameraLocation, bool updateTargetLocation)
        {
            if (updateTargetLocation)
            {
                double d = Math.Max(_target.DistanceTo(_location), 1e-6);
                _location = cameraLocation;
                _target = cameraLocation + _direction * d;
            }
            else
            {
                SetCameraLocations(_target, cameraLocation);
            }
        }

        /// <summary>Moves the target; with updateCameraLocation the camera moves along keeping its direction.</summary>
        public void SetCameraTarget(Point3d targetLocation, bool updateCameraLocation)
        {
            if (updateCameraLocation)
            {
                double d = Math.Max(_target.DistanceTo(_location), 1e-6);
                _target = targetLocation;
                _location = targetLocation - _direction * d;
            }
            else
            {
                SetCameraLocations(targetLocation, _location);
            }
        }

        public void SetCameraDirection(Vector3d cameraDirection, bool updateTargetLocation)
        {
            var dir = cameraDirection;
            if (!dir.Unitize()) return;
            _direction = dir;
            if (updateTargetLocation) _target = _location + dir * Math.Max(_target.DistanceTo(_location), 1e-6);
        }

        /// <summary>Restores the camera saved in the viewport info.</summary>
        public bool SetViewProjection(ViewportInfo projection, bool updateTargetLocation)
        {
            if (projection == null) return false;
            IsParallelProjection = projection.IsParallelProjection;
            Camera35mmLensLength = projection.Camera35mmLensLength;
            ParallelHalfHeight = projection.ParallelHalfHeight;
            _up = projection.CameraUp;
            _location = projection.CameraLocation;
            _direction = projection.CameraDirection;
            if (updateTargetLocation) _target = projection.TargetPoint;
            return true;
        }

        // ----- the camera frame and the frustum -----

        /// <summary>Unit right, up and forward vectors of the camera.</summary>
        internal void Frame(out Vector3d right, out Vector3d up, out Vector3d forward)
        {
            forward = _direction;
            right = Vector3d.CrossProduct(forward, _up);
            if (!right.Unitize())
            {
                right = Vector3d.CrossProduct(forward, Math.Abs(forward.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.YAxis);
                right.Unitize();
            }
            up = Vector3d.CrossProduct(right, forward);
            up.Unitize();
        }

        /// <summary>Tangents of the half angles (perspective) or half extents (parallel) across and up the view.</summary>
        internal void HalfExtents(out double halfX, out double halfY)
        {
            double aspect = Size.Height > 0 ? (double)Size.Width / Size.Height : 1.0;
            double half = IsParallelProjection ? ParallelHalfHeight : 12.0 / Math.Max(Camera35mmLensLength, 1e-3);
            if (aspect >= 1.0)
            {
                halfY = half;
                halfX = half * aspect;
            }
            else
            {
                halfX = half;
                halfY = half / aspect;
            }
        }

        /// <summary>Camera coordinates: across, up, and depth along the view direction.</summary>
        internal void ToCamera(Point3d p, Vector3d right, Vector3d up, Vector3d forward, out double x, out double y, out double depth)
        {
            var v = p - _location;
            x = v * right;
            y = v * up;
            depth = v * forward;
        }

        internal double NearDepth => 1e-6 * Math.Max(1.0, _target.DistanceTo(_location));

        public bool IsVisible(Point3d point) => point.IsValid && Outside(new[] { point }) == false;

        /// <summary>True when the box is (at least partly) inside the camera's view frustum.</summary>
        public bool IsVisible(BoundingBox bbox)
        {
            if (!bbox.IsValid) return false;
            var a = bbox.Min;
            var b = bbox.Max;
            var corners = new[]
            {
                new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(a.X, b.Y, a.Z), new Point3d(b.X, b.Y, a.Z),
                new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(a.X, b.Y, b.Z), new Point3d(b.X, b.Y, b.Z)
            };
            return !Outside(corners);
        }

        /// <summary>True when all points lie beyond one of the frustum's planes.</summary>
        private bool Outside(Point3d[] points)
        {
            Frame(out var right, out var up, out var forward);
            HalfExtents(out double hx, out double hy);
            bool parallel = IsParallelProjection;
            double near = NearDepth;
            var outside = new bool[5] { true, true, true, true, !parallel };
            foreach (var p in points)
            {
                ToCamera(p, right, up, forward, out double x, out double y, out double d);
                double sx = parallel ? hx : d * hx;
                double sy = parallel ? hy : d * hy;
                if (x <= sx) outside[0] = false;
                if (x >= -sx) outside[1] = false;
                if (y <= sy) outside[2] = false;
                if (y >= -sy) outside[3] = false;
                if (d > near) outside[4] = false;
            }
            if (!parallel && outside[4]) return true;
            return outside[0] || outside[1] || outside[2] || outside[3];
        }

        /// <summary>Keeps the view direction and moves the camera so the box's bounding sphere fills the view.</summary>
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return false;
            var center = box.Center;
            double radius = Math.Max(0.5 * box.Diagonal.Length, 1e-3);
            HalfExtents(out double hx, out double hy);
            double fit = 1.1 * radius;
            if (IsParallelProjection)
            {
                double scale = fit / Math.Min(hx, hy);
                ParallelHalfHeight *= scale;
                _target = center;
                _location = center - _direction * (2.0 * fit);
            }
            else
            {
                double halfAngle = Math.Atan(Math.Min(hx, hy));
                double distance = fit / Math.Sin(halfAngle);
                _target = center;
                _location = center - _direction * distance;
            }
            return true;
        }

        /// <summary>Zooms to the visible objects of the document; false when there are none.</summary>
        public bool ZoomExtents()
        {
            var doc = ParentView?.Document;
            if (doc == null) return false;
            var box = BoundingBox.Empty;
            foreach (var o in doc.Objects.GetObjectList(new ObjectEnumeratorSettings { VisibleFilter = true }))
            {
                var bb = o.Geometry?.GetBoundingBox(true) ?? BoundingBox.Unset;
                if (bb.IsValid) box.Union(bb);
            }
            return ZoomBoundingBox(box);
        }

        /// <summary>Pixel position of a world point, and whether it lies in front of the camera.</summary>
        internal PointF WorldToClient(Point3d p, out bool inFront)
        {
            Frame(out var right, out var up, out var forward);
            HalfExtents(out double hx, out double hy);
            ToCamera(p, right, up, forward, out double x, out double y, out double d);
            inFront = IsParallelProjection || d > NearDepth;
            double u = IsParallelProjection ? x / hx : x / (Math.Max(d, NearDepth) * hx);
            double v = IsParallelProjection ? y / hy : y / (Math.Max(d, NearDepth) * hy);
            return new PointF((float)((u + 1.0) * 0.5 * Size.Width), (float)((1.0 - v) * 0.5 * Size.Height));
        }
    }

    public class RhinoView
    {
        internal RhinoView(ViewTable table, string title)
        {
            Table = table;
            Title = title;
        }

        internal ViewTable Table { get; }

        public RhinoDoc Document => Table.Document;

        public string Title { get; set; }

        public RhinoViewport MainViewport { get; internal set; }

        public virtual RhinoViewport ActiveViewport => MainViewport;

        public Size Size => MainViewport.Size;

        public void Redraw() => Table.Redraw();

        /// <summary>The current frame at the viewport's size.</summary>
        public Bitmap CaptureToBitmap() => CaptureToBitmap(ActiveViewport.Size);

        /// <summary>The document's visible objects (mesh edges, curve polylines, box edges of other geometry) drawn in the
        /// viewport's projection on white.</summary>
        public Bitmap CaptureToBitmap(Size size) => ViewCapture.Draw(this, size);

        public override string ToString() => Title ?? "";
    }

    public class RhinoPageView : RhinoView
    {
        internal RhinoPageView(ViewTable table, string title) : base(table, title)
        {
        }

        public string PageName
        {
            get => Title;
            set => Title = value;
        }
    }

    public class ViewTable : IEnumerable<RhinoView>
    {
        private readonly List<RhinoView> _views = new List<RhinoView>();
        private RhinoView _active;

        internal ViewTable(RhinoDoc doc)
        {
            Document = doc;
            Add("Top", new Point3d(0, 0, 100), Vector3d.YAxis, true);
            Add("Front", new Point3d(0, -100, 0), Vector3d.ZAxis, true);
            Add("Right", new Point3d(100, 0, 0), Vector3d.ZAxis, true);
            _active = Add("Perspective", new Point3d(120, -180, 100), Vector3d.ZAxis, false);
        }

        public RhinoDoc Document { get; }

        /// <summary>How many times the views were redrawn (the host can report it).</summary>
        internal int RedrawCount { get; private set; }

        private RhinoView Add(string name, Point3d location, Vector3d up, bool parallel)
        {
            var view = new RhinoView(this, name);
            view.MainViewport = new RhinoViewport(view, name, location, Point3d.Origin, up, parallel);
            _views.Add(view);
            return view;
        }

        /// <summary>Adds a layout (page) view showing a parallel top view.</summary>
        public RhinoPageView AddPageView(string title)
        {
            var page = new RhinoPageView(this, string.IsNullOrEmpty(title) ? "Page " + (GetPageViews().Length + 1) : title);
            page.MainViewport = new RhinoViewport(page, page.Title, new Point3d(0, 0, 100), Point3d.Origin, Vector3d.YAxis, true);
            _views.Add(page);
            return page;
        }

        public RhinoView ActiveView
        {
            get => _active;
            set
            {
                if (value != null && _views.Contains(value)) _active = value;
            }
        }

        /// <summary>By view title, or with compareViewportNames by main viewport name; ignoring case.</summary>
        public RhinoView Find(string mainViewportName, bool compareViewportNames)
        {
            if (string.IsNullOrEmpty(mainViewportName)) return null;
            return _views.FirstOrDefault(v => string.Equals(compareViewportNames ? v.MainViewport.Name : v.Title,
                mainViewportName, StringComparison.OrdinalIgnoreCase));
        }

        public RhinoView[] GetViewList(ViewTypeFilter filter) =>
            _views.Where(v => (filter & (v is RhinoPageView ? ViewTypeFilter.Page : ViewTypeFilter.Model)) != 0).ToArray();

        public RhinoPageView[] GetPageViews() => _views.OfType<RhinoPageView>().ToArray();

        public void Redraw() => RedrawCount++;

        public IEnumerator<RhinoView> GetEnumerator() => _views.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.DocObjects
{
    /// <summary>A camera snapshot.</summary>
    public class ViewportInfo
    {
        public ViewportInfo()
        {
        }

        public ViewportInfo(Rhino.Display.RhinoViewport rhinoViewport)
        {
            CameraLocation = rhinoViewport.CameraLocation;
            CameraDirection = rhinoViewport.CameraDirection;
            CameraUp = rhinoViewport.CameraUp;
            TargetPoint = rhinoViewport.CameraTarget;
            IsParallelProjection = rhinoViewport.IsParallelProjection;
            Camera35mmLensLength = rhinoViewport.Camera35mmLensLength;
            ParallelHalfHeight = rhinoViewport.ParallelHalfHeight;
        }

        public Point3d CameraLocation { get; set; }

        public Vector3d CameraDirection { get; set; } = -Vector3d.ZAxis;

        public Vector3d CameraUp { get; set; } = Vector3d.YAxis;

        public Point3d TargetPoint { get; set; }

        public bool IsParallelProjection { get; set; }

        public bool IsPerspectiveProjection => !IsParallelProjection;

        public double Camera35mmLensLength { get; set; } = 50.0;

        internal double ParallelHalfHeight { get; set; } = 60.0;
    }
}
