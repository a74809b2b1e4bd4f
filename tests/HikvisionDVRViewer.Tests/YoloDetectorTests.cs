/*
 * Feeds a blank frame to the detector built on a generated constant-output model. It checks how
 * raw output rows become filtered detections scaled to the frame, that the alarm event gets them,
 * and that a missing model file fails at construction.
 */
using System.Drawing;

namespace HikvisionDVRViewer.Tests;

public class YoloDetectorTests
{
    private const int InputSize = 32;

    // Kare modelin girişinden farklı boyutta: x 4 kat, y 3 kat
    private static List<DetectionResult> Run(long[] outputDims, float[] output, out List<DetectionResult>? alarm)
    {
        var model = TinyOnnxModel.Write(InputSize, outputDims, output);
        try
        {
            using var detector = new YoloDetector(model, 0.5f, 0.45f, InputSize, new[] { 0 });
            List<DetectionResult>? raised = null;
            detector.OnAlarm += d => raised = d;
            using var frame = new Bitmap(InputSize * 4, InputSize * 3);
            var results = detector.ProcessFrame(frame);
            alarm = raised;
            return results;
        }
        finally
        {
            File.Delete(model);
        }
    }

    /// <summary>
    /// Confidence is rounded to two places so that float noise from the model still equals the
    /// literal.
    /// </summary>
    private static (string, float, float, float, float, float) Box(DetectionResult d) =>
        (d.Label, (float)Math.Round(d.Confidence, 2), d.X1, d.Y1, d.X2, d.Y2);

    [Fact]
    public void YoloRowsAreFilteredAndScaledToTheFrame()
    {
        // [1, N, 6]: x1, y1, x2, y2, skor, sınıf
        var rows = new float[]
        {
            8, 8, 16, 24, 0.90f, 0,   // person
            2, 4, 10, 12, 0.70f, 16,  // dog
            0, 0, 30, 30, 0.95f, 2,   // car: duyurulmayan sınıf
            4, 4, 8, 8, 0.30f, 15,    // cat: eşiğin altında
        };

        var results = Run(new long[] { 1, 4, 6 }, rows, out var alarm);

        // The person row 8,8,16,24 becomes 32,24,64,72 after scaling x by 4 and y by 3. The cat
        // row at 0.30 falls under the 0.5 threshold, and the car row is dropped by class despite
        // its 0.95.
        Assert.Equal(new[] { ("person", 0.9f, 32f, 24f, 64f, 72f), ("dog", 0.7f, 8f, 12f, 40f, 36f) }, results.Select(Box));
        Assert.Same(results, alarm);
    }

    [Fact]
    public void ClassScoreColumnsGoThroughPerClassNms()
    {
        // [1, 4 + 17 sınıf, N]: cx, cy, w, h, ardından sınıf skorları (16 = dog)
        const int classes = 17, candidates = 4;
        var output = new float[(4 + classes) * candidates];
        void Candidate(int i, float cx, float cy, float w, float h, int cls, float score)
        {
            // Values are stored attribute-major: attribute a of candidate i sits at a × candidates
            // + i.
            output[0 * candidates + i] = cx;
            output[1 * candidates + i] = cy;
            output[2 * candidates + i] = w;
            output[3 * candidates + i] = h;
            output[(4 + cls) * candidates + i] = score;
        }
        Candidate(0, 16, 16, 8, 8, 0, 0.90f);   // person
        Candidate(1, 17, 16, 8, 8, 0, 0.80f);   // aynı kişi, daha düşük skor: NMS eler
        Candidate(2, 16, 16, 8, 8, 15, 0.85f);  // cat, aynı kutu: başka sınıf, kalır
        Candidate(3, 8, 8, 4, 4, 2, 0.99f);     // car: elenir

        var results = Run(new long[] { 1, 4 + classes, candidates }, output, out var alarm);

        // Centre 16,16 with size 8 gives corners 12 to 20, scaled to 48,36,80,60. Candidate 1
        // spans 13 to 21, so its IoU is 56/72 ≈ 0.78, above 0.45, and it is suppressed. Cat keeps
        // the identical box because suppression is per class.
        Assert.Equal(new[] { ("person", 0.9f, 48f, 36f, 80f, 60f), ("cat", 0.85f, 48f, 36f, 80f, 60f) }, results.Select(Box));
        Assert.Same(results, alarm);
    }

    [Fact]
    public void MissingModelFailsInTheConstructor()
    {
        var missing = Path.Combine(Path.GetTempPath(), $"missing-{Guid.NewGuid():N}.onnx");
        Assert.ThrowsAny<Exception>(() => new YoloDetector(missing, 0.65f, 0.5f, 640, new[] { 0 }));
    }
}
