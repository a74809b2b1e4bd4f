/*
 * Drives both recorder manager classes against the simulated recorder, with each theory run once
 * per brand. The tests cover a bad then a good login, live view and record search, the playback
 * clock, and what disconnecting and cleanup reset. The first three tests call Cleanup in finally,
 * so a failed assertion still ends the session.
 */
namespace HikvisionDVRViewer.Tests;

/// <summary>
/// DVRManager ve DahuaDVRManager, MainWindow'un çağırdığı gibi (dynamic), stubs/sdk'daki
/// simüle kayıt cihazına karşı: hesap admin / 12345, 16 kanal, saat başı bir kayıt.
/// </summary>
public class DvrManagerTests
{
    public static TheoryData<string> Brands => new() { "Hikvision", "Dahua" };

    /// <summary>
    /// dynamic binds members by name at runtime, so one test body serves both classes, and results
    /// are cast before asserting.
    /// </summary>
    private static dynamic Create(string brand) => brand == "Dahua" ? new DahuaDVRManager() : new DVRManager();

    /// <summary>
    /// The wrong-password text must equal each SDK's own message for code 1.
    /// </summary>
    private static string WrongAccountMessage(string brand) =>
        brand == "Dahua" ? DahuaSDK.GetErrorMessage(1) : HikvisionSDK.GetErrorMessage(1);

    /// <summary>
    /// The span starts at half past one hour and ends at a quarter past a later one, 105 minutes in
    /// all, so hourly recordings get clipped at both ends.
    /// </summary>
    private static readonly DateTime SpanStart = new(2026, 12, 14, 10, 30, 0);
    private static readonly DateTime SpanEnd = new(2026, 12, 14, 12, 15, 0);

    [Theory, MemberData(nameof(Brands))]
    public void ConnectsWithTheRightAccountOnly(string brand)
    {
        dynamic dvr = Create(brand);
        try
        {
            Tuple<bool, string> wrong = dvr.Connect("127.0.0.1", 8000, "admin", "yanlış");
            Assert.False(wrong.Item1);
            Assert.Equal(WrongAccountMessage(brand), wrong.Item2);
            Assert.False((bool)dvr.IsConnected);

            Tuple<bool, string> right = dvr.Connect("127.0.0.1", 8000, "admin", "12345");
            Assert.True(right.Item1);
            Assert.Equal(16, (int)dvr.ChannelCount);
            Assert.True((bool)dvr.IsConnected);
        }
        finally
        {
            dvr.Cleanup();
        }
    }

    [Theory, MemberData(nameof(Brands))]
    public void LiveViewAndRecordSearchFollowTheRecorder(string brand)
    {
        dynamic dvr = Create(brand);
        try
        {
            dvr.Connect("127.0.0.1", 8000, "admin", "12345");

            Assert.True((bool)dvr.StartLiveView(IntPtr.Zero, 3, true));
            // Channel 17 is beyond the 16 channels the recorder reports, so live view is refused.
            Assert.False((bool)dvr.StartLiveView(IntPtr.Zero, 17, true));
            dvr.StopAllLiveViews();

            List<RecordingSegment> segments = dvr.FindRecordFiles(2, SpanStart, SpanEnd);
            // The span is cut at two hour marks: 30 minutes, then a full hour, then the last 15
            // minutes.
            Assert.Equal(new[] { (SpanStart, SpanStart.AddMinutes(30)), (SpanStart.AddMinutes(30), SpanStart.AddMinutes(90)), (SpanStart.AddMinutes(90), SpanEnd) },
                segments.Select(s => (s.StartTime, s.EndTime)));
            Assert.All(segments, s => Assert.False(string.IsNullOrEmpty(s.FileName)));
            // The full-hour middle segment lasts 3600 seconds, so 3600 × 4096 = 14,745,600 bytes,
            // or 4096 bytes per recorded second.
            Assert.Equal(60u * 60 * 4096, segments[1].FileSize);
        }
        finally
        {
            dvr.Cleanup();
        }
    }

    [Theory, MemberData(nameof(Brands))]
    public void PlaybackClockRunsPausesAndSeeks(string brand)
    {
        dynamic dvr = Create(brand);
        try
        {
            dvr.Connect("127.0.0.1", 8000, "admin", "12345");
            Assert.True((bool)dvr.StartPlayback(IntPtr.Zero, 2, SpanStart, SpanEnd));
            Assert.True((bool)dvr.IsPlaybackActive);

            Assert.True((bool)dvr.FastForward());
            Thread.Sleep(1100);
            DateTime running = dvr.GetCurrentPlaybackTime();
            // After 1.1 s of fast forward the clock must have advanced at least 2 s, faster than
            // real time, but no more than 10 s.
            Assert.InRange(running, SpanStart.AddSeconds(2), SpanStart.AddSeconds(10));

            Assert.True((bool)dvr.PausePlayback());
            DateTime paused = dvr.GetCurrentPlaybackTime();
            Thread.Sleep(1100);
            Assert.Equal(paused, (DateTime)dvr.GetCurrentPlaybackTime());

            Assert.True((bool)dvr.SetPlaybackPosition(50));
            Assert.Equal(50, (int)dvr.GetPlaybackPosition());
            // Position 50 is half of 105 minutes, which is 52 min 30 s after the span start.
            Assert.Equal(SpanStart + (SpanEnd - SpanStart) / 2, (DateTime)dvr.GetCurrentPlaybackTime());
            Assert.False((bool)dvr.SetPlaybackPosition(101));
            // The out-of-range value 101 is rejected and leaves the position at 50.
            Assert.Equal(50, (int)dvr.GetPlaybackPosition());
        }
        finally
        {
            dvr.Cleanup();
        }
    }

    [Theory, MemberData(nameof(Brands))]
    public void DisconnectAndCleanupEndTheSession(string brand)
    {
        dynamic dvr = Create(brand);
        dvr.Connect("127.0.0.1", 8000, "admin", "12345");
        dvr.StartPlayback(IntPtr.Zero, 1, SpanStart, SpanEnd);

        dvr.Disconnect();

        // Disconnect also ends the playback started before it, and later calls fail or return
        // empty instead of throwing.
        Assert.False((bool)dvr.IsConnected);
        Assert.False((bool)dvr.IsPlaybackActive);
        Assert.False((bool)dvr.StartLiveView(IntPtr.Zero, 1, true));
        Assert.Empty((List<RecordingSegment>)dvr.FindRecordFiles(1, SpanStart, SpanEnd));

        dvr.Connect("127.0.0.1", 8000, "admin", "12345");
        dvr.Cleanup();
        Assert.False((bool)dvr.IsConnected);
        // After Cleanup no playback clock remains, so the current time reads as null.
        Assert.Null((DateTime?)dvr.GetCurrentPlaybackTime());
    }
}
