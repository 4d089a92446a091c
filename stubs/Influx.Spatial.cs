// Stand-in for the host platform: spatial grids and fields, projected bitmaps and polygon rasterisation.
using System.Drawing;
using System.Drawing.Imaging;
using FendaVia.Em2s;
using FendaVia.Influx.Spatial;

namespace FendaVia.Influx.Spatial
{
    public abstract class SpatialGrid
    {
    }

    public class SpatialGridInfluxCell
    {
        public int Row { get; set; }

        public int Column { get; set; }

        public IEnumerable<Location> Vertices { get; set; } = new List<Location>();
    }

    public class SpatialGridInflux : SpatialGrid
    {
        public List<SpatialGridInfluxCell> Cells { get; set; } = new List<SpatialGridInfluxCell>();
    }

    public abstract class SpatialField
    {
        protected SpatialField(int columns, int rows)
        {
            Columns = columns;
            Rows = rows;
        }

        public int Columns { get; }

        public int Rows { get; }
    }

    public class SpatialField<T> : SpatialField
    {
        public SpatialField(int columns, int rows)
            : base(columns, rows)
        {
            Values = new T[columns, rows];
        }

        public T[,] Values { get; }

        public T this[int column, int row]
        {
            get => Values[column, row];
            set => Values[column, row] = value;
        }
    }

    // Pixel (x, y): x counted from the west edge (HorizontalOffset), y counted from the north edge,
    // which lies at VerticalOffset + VerticalRatio * Height (VerticalOffset is the south edge). Ratios are degrees per pixel.
    public sealed class ProjectedBitmap : IDisposable
    {
        public ProjectedBitmap(Bitmap bitmap, double horizontalRatio, double horizontalOffset, double verticalRatio, double verticalOffset)
        {
            Bitmap = bitmap;
            HorizontalRatio = horizontalRatio;
            HorizontalOffset = horizontalOffset;
            VerticalRatio = verticalRatio;
            VerticalOffset = verticalOffset;
        }

        public Bitmap Bitmap { get; }

        public double HorizontalRatio { get; }

        public double HorizontalOffset { get; }

        public double VerticalRatio { get; }

        public double VerticalOffset { get; }

        public Location Centroid { get; set; }

        public void Dispose() => Bitmap?.Dispose();
    }
}

namespace FendaVia.Em2s
{
    public static class BitmapHelper
    {
        public const int LongerSidePixels = 200;

        private static readonly Color Filled = Color.Black;

        public static ProjectedBitmap DrawImageFromPoints(IEnumerable<Location> polygon)
        {
            var points = polygon?.ToList() ?? throw new ArgumentNullException(nameof(polygon));
            if (points.Count == 0)
            {
                throw new ArgumentException("The polygon has no point.", nameof(polygon));
            }

            var west = points.Min(p => p.Longitude);
            var east = points.Max(p => p.Longitude);
            var south = points.Min(p => p.Latitude);
            var north = points.Max(p => p.Latitude);
            var span = Math.Max(east - west, north - south);
            var ratio = span > 0 ? span / LongerSidePixels : 1e-6;
            var width = Math.Max(1, (int)Math.Ceiling(((east - west) / ratio) - 1e-6));
            var height = Math.Max(1, (int)Math.Ceiling(((north - south) / ratio) - 1e-6));

            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var result = new ProjectedBitmap(bitmap, ratio, west, ratio, south) { Centroid = ComputeCentroid(points) };
            FillPolygon(points, result);
            return result;
        }

        public static void DrawPolygonOnMap(List<Location> polygon, ProjectedBitmap target)
        {
            ArgumentNullException.ThrowIfNull(polygon);
            ArgumentNullException.ThrowIfNull(target);
            FillPolygon(polygon, target);
        }

        // Scan-line fill (even-odd rule): a pixel is set when its centre lies inside the polygon.
        private static void FillPolygon(IList<Location> polygon, ProjectedBitmap target)
        {
            var bitmap = target.Bitmap;
            var width = bitmap.Width;
            var height = bitmap.Height;
            if (polygon.Count < 3)
            {
                return;
            }

            var north = target.VerticalOffset + (target.VerticalRatio * height);
            var xs = polygon.Select(p => (p.Longitude - target.HorizontalOffset) / target.HorizontalRatio).ToArray();
            var ys = polygon.Select(p => (north - p.Latitude) / target.VerticalRatio).ToArray();
            var crossings = new List<double>();
            for (var row = 0; row < height; row++)
            {
                var y = row + 0.5;
                crossings.Clear();
                for (int i = 0, j = xs.Length - 1; i < xs.Length; j = i++)
                {
                    if ((ys[i] > y) != (ys[j] > y))
                    {
                        crossings.Add(xs[i] + ((y - ys[i]) * (xs[j] - xs[i]) / (ys[j] - ys[i])));
                    }
                }

                crossings.Sort();
                for (var k = 0; k + 1 < crossings.Count; k += 2)
                {
                    // Columns whose centre x + 0.5 lies in [left, right).
                    var first = Math.Max(0, (int)Math.Ceiling(crossings[k] - 0.5));
                    var last = Math.Min(width - 1, (int)Math.Ceiling(crossings[k + 1] - 0.5) - 1);
                    for (var column = first; column <= last; column++)
                    {
                        bitmap.SetPixel(column, row, Filled);
                    }
                }
            }
        }

        // Area centroid of the polygon; the vertex mean when the area is zero.
        internal static Location ComputeCentroid(IList<Location> points)
        {
            double area = 0, cx = 0, cy = 0;
            var x0 = points[0].Longitude;
            var y0 = points[0].Latitude;
            for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
            {
                var xi = points[i].Longitude - x0;
                var yi = points[i].Latitude - y0;
                var xj = points[j].Longitude - x0;
                var yj = points[j].Latitude - y0;
                var cross = (xj * yi) - (xi * yj);
                area += cross;
                cx += (xj + xi) * cross;
                cy += (yj + yi) * cross;
            }

            if (Math.Abs(area) < 1e-15)
            {
                return new Location(points.Average(p => p.Latitude), points.Average(p => p.Longitude));
            }

            return new Location(y0 + (cy / (3 * area)), x0 + (cx / (3 * area)));
        }
    }
}
