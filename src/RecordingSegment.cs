/*
 * Holds one recorded span's start, end, file name and byte size, and derives its length and a
 * one-line summary from them.
 */
using System;

namespace HikvisionDVRViewer
{
    // ==================== SEGMENT KAYDI (TIMELINE) ====================
    public class RecordingSegment
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string FileName { get; set; }
        public uint FileSize { get; set; }

        public TimeSpan Duration => EndTime - StartTime;

        public override string ToString()
        {
            // The end shows only the time of day, and bytes divided by 1024 twice give megabytes,
            // so 52428800 bytes prints as 50.0 MB.
            return $"{StartTime:yyyy-MM-dd HH:mm:ss} - {EndTime:HH:mm:ss} ({Duration.TotalMinutes:F1} dk) - {FileSize / 1024.0 / 1024.0:F1} MB";
        }
    }
}
