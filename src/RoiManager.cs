/*
 * Keeps ROI polygons per store and channel in a static list guarded by one lock and persisted as
 * JSON beside the DVR settings file. Load replaces the list from disk, and a missing or unreadable
 * file leaves it empty, so no area is known until Load has run. SaveRoi replaces a single entry
 * and rewrites the whole file. IsInsideRoi reads a polygon through GetRoi and tests a pixel
 * position after dividing it by the frame size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Point = System.Windows.Point;

namespace HikvisionDVRViewer
{
    /// <summary>Bir kanalın ilgi bölgesi (ROI): 0..1 aralığına normalize edilmiş poligon</summary>
    public class RoiArea
    {
        public int StoreId { get; set; }
        public int Channel { get; set; }
        public List<Point> Points { get; set; } = new List<Point>();
    }

    /// <summary>
    /// ROI alanlarını DvrSettingsManager ile aynı AppData klasöründeki roi_areas.json dosyasında tutar.
    /// </summary>
    public static class RoiManager
    {
        /// <summary>
        /// The folder comes from DvrSettingsManager.DVR_SETTINGS_FILE, so both files live in one
        /// directory.
        /// </summary>
        private static readonly string RoiFile = Path.Combine(
            Path.GetDirectoryName(DvrSettingsManager.DVR_SETTINGS_FILE)!, "roi_areas.json");

        private static readonly object _lock = new object();
        private static List<RoiArea> _areas = new List<RoiArea>();

        public static void Load()
        {
            lock (_lock)
            {
                try
                {
                    // A file holding JSON null also deserializes to null and becomes an empty
                    // list.
                    _areas = File.Exists(RoiFile)
                        ? JsonSerializer.Deserialize<List<RoiArea>>(File.ReadAllText(RoiFile)) ?? new List<RoiArea>()
                        : new List<RoiArea>();
                }
                catch (Exception)
                {
                    _areas = new List<RoiArea>();
                }
            }
        }

        public static List<RoiArea> GetAll()
        {
            // A new list, but the RoiArea objects inside are the same instances as the stored
            // ones.
            lock (_lock) { return _areas.ToList(); }
        }

        public static List<Point> GetRoi(int storeId, int channel)
        {
            lock (_lock)
            {
                // Null when the pair has no area; the Points list is copied so callers can change
                // it freely.
                return _areas.FirstOrDefault(a => a.StoreId == storeId && a.Channel == channel)?.Points.ToList();
            }
        }

        /// <summary>
        /// Kanalın en az 3 noktalı alanı yoksa her nokta içeridedir; varsa (x/width, y/height) poligonun içinde mi bakılır.
        /// </summary>
        public static bool IsInsideRoi(int storeId, int channel, double x, double y, double width, double height)
        {
            var polygon = GetRoi(storeId, channel);
            // With no usable polygon the whole frame counts as inside.
            if (polygon == null || polygon.Count < 3) return true;
            // A zero or negative frame size is treated as outside.
            if (width <= 0 || height <= 0) return false;

            double px = x / width, py = y / height;
            bool inside = false;
            // Even-odd ray test: j trails i, so the first edge joins the last vertex to the first
            // and every edge is visited once.
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                Point a = polygon[i], b = polygon[j];
                // The straddle test keeps b.Y - a.Y nonzero; for the unit square and point (0.5,
                // 0.5) only the edge at x = 1 lies to the right, one crossing, so inside.
                if ((a.Y > py) != (b.Y > py) && px < (b.X - a.X) * (py - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>Kanalın alanını değiştirir (boş liste alanı siler) ve dosyaya kaydeder.</summary>
        public static void SaveRoi(int storeId, int channel, List<Point> points)
        {
            lock (_lock)
            {
                // RemoveAll followed by at most one Add keeps a single entry per store and
                // channel; a null or empty list only deletes.
                _areas.RemoveAll(a => a.StoreId == storeId && a.Channel == channel);
                if (points != null && points.Count > 0)
                    _areas.Add(new RoiArea { StoreId = storeId, Channel = channel, Points = points.ToList() });

                Directory.CreateDirectory(Path.GetDirectoryName(RoiFile)!);
                // The whole list is rewritten while the lock is held; IO exceptions reach the
                // caller.
                File.WriteAllText(RoiFile, JsonSerializer.Serialize(_areas, new JsonSerializerOptions { WriteIndented = true }));
            }
        }
    }
}
