/*
 * Runs an ONNX detection model on Bitmap frames and returns person, cat and dog boxes above a
 * confidence threshold, in frame pixels. ProcessFrame turns the frame into an NCHW tensor via
 * ToTensor, runs the session, then reads one of two output layouts: rows of finished boxes, or
 * per-candidate centre, size and class scores that go through per-label NMS in ApplyNms and IoU.
 * When any result remains, OnAlarm fires before the list is returned. The constructor tries a CUDA
 * session on the first GPU id and falls back to CPU.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace HikvisionDVRViewer
{
    // ==================== TESPİT SONUCU ====================
    public class DetectionResult
    {
        public string Label { get; set; } = "";
        public float Confidence { get; set; }
        // Kutu köşeleri, kare (frame) pikselleri cinsinden
        public float X1 { get; set; }
        public float Y1 { get; set; }
        public float X2 { get; set; }
        public float Y2 { get; set; }
        public int TrackingId { get; set; }
    }

    // ==================== YOLO DETEKTÖR (ONNX Runtime) ====================
    public class YoloDetector : IDisposable
    {
        // Arayüzün duyurduğu COCO sınıfları: İnsan, Kedi, Köpek
        private static readonly Dictionary<int, string> AlarmClasses = new Dictionary<int, string>
        {
            { 0, "person" },
            { 15, "cat" },
            { 16, "dog" }
        };

        /// <summary>
        /// Created once in the constructor and released in Dispose.
        /// </summary>
        private readonly InferenceSession _session;
        private readonly string _inputName;
        /// <summary>
        /// Detections scoring below this are dropped.
        /// </summary>
        private readonly float _confidenceThreshold;
        /// <summary>
        /// Overlap above which a lower-scored box with the same label is dropped.
        /// </summary>
        private readonly float _nmsThreshold;
        /// <summary>
        /// Side length of the square model input; frames are stretched to it.
        /// </summary>
        private readonly int _inputSize;

        /// <summary>
        /// Raised synchronously inside ProcessFrame, only with a non-empty list.
        /// </summary>
        public event Action<List<DetectionResult>> OnAlarm;

        public YoloDetector(string modelPath, float confidenceThreshold, float nmsThreshold, int inputSize, int[] gpuDeviceIds)
        {
            _confidenceThreshold = confidenceThreshold;
            _nmsThreshold = nmsThreshold;
            _inputSize = inputSize;

            // Önce GPU (CUDA), olmazsa CPU
            _session = null;
            // Only the first device id is used.
            if (gpuDeviceIds != null && gpuDeviceIds.Length > 0)
            {
                try
                {
                    // Any exception while creating the CUDA session leaves it null, which triggers
                    // the CPU fallback.
                    _session = new InferenceSession(modelPath, SessionOptions.MakeSessionOptionWithCudaProvider(gpuDeviceIds[0]));
                }
                catch (Exception)
                {
                    _session = null;
                }
            }
            // Exceptions from the CPU session reach the caller.
            _session ??= new InferenceSession(modelPath, new SessionOptions());
            // The first declared input receives the image tensor.
            _inputName = _session.InputMetadata.Keys.First();
        }

        /// <summary>
        /// Kareyi modele verir; eşiği geçen insan/kedi/köpek kutularını kare boyutunda döndürür.
        /// </summary>
        public List<DetectionResult> ProcessFrame(Bitmap frame)
        {
            var input = ToTensor(frame);
            using var outputs = _session.Run(new[] { NamedOnnxValue.CreateFromTensor(_inputName, input) });
            var output = outputs.First().AsTensor<float>();

            // A 1920x1080 frame with inputSize 640 gives scaleX 3 and scaleY 1.6875, mapping model
            // coordinates back to frame pixels.
            float scaleX = frame.Width / (float)_inputSize;
            float scaleY = frame.Height / (float)_inputSize;
            var dims = output.Dimensions;

            List<DetectionResult> results;
            // The layout is chosen by shape: a last dimension of 6 means finished rows, anything
            // else is read as [1, 4 + classes, N].
            if (dims.Length == 3 && dims[2] == 6)
            {
                // YOLO satırları [1, N, 6]: x1, y1, x2, y2, skor, sınıf
                results = new List<DetectionResult>();
                for (int i = 0; i < dims[1]; i++)
                {
                    float score = output[0, i, 4];
                    // The class id arrives as a float and is truncated.
                    int cls = (int)output[0, i, 5];
                    // Low scores and classes missing from AlarmClasses are skipped.
                    if (score < _confidenceThreshold || !AlarmClasses.TryGetValue(cls, out var label)) continue;
                    results.Add(new DetectionResult
                    {
                        Label = label,
                        Confidence = score,
                        X1 = output[0, i, 0] * scaleX,
                        Y1 = output[0, i, 1] * scaleY,
                        X2 = output[0, i, 2] * scaleX,
                        Y2 = output[0, i, 3] * scaleY
                    });
                }
            }
            else
            {
                // [1, 4 + sınıf, N]: cx, cy, w, h, sınıf skorları; ardından sınıf bazlı NMS
                var candidates = new List<DetectionResult>();
                // A second dimension of 84 would give 80 class scores.
                int classCount = dims[1] - 4;
                for (int i = 0; i < dims[2]; i++)
                {
                    int bestClass = 0;
                    // Starting at MinValue makes the first class always win the first comparison.
                    float bestScore = float.MinValue;
                    for (int c = 0; c < classCount; c++)
                    {
                        float s = output[0, 4 + c, i];
                        if (s > bestScore) { bestScore = s; bestClass = c; }
                    }
                    // The label is checked only for the top class, so a box whose best class is
                    // outside AlarmClasses is dropped even if a person score passes.
                    if (bestScore < _confidenceThreshold || !AlarmClasses.TryGetValue(bestClass, out var label)) continue;

                    // Centre and size become corners: cx 320 and w 100 give x from 270 to 370
                    // before scaling.
                    float cx = output[0, 0, i], cy = output[0, 1, i], w = output[0, 2, i], h = output[0, 3, i];
                    candidates.Add(new DetectionResult
                    {
                        Label = label,
                        Confidence = bestScore,
                        X1 = (cx - w / 2) * scaleX,
                        Y1 = (cy - h / 2) * scaleY,
                        X2 = (cx + w / 2) * scaleX,
                        Y2 = (cy + h / 2) * scaleY
                    });
                }
                // Only this layout goes through NMS; rows from the first layout are taken as they
                // are.
                results = ApplyNms(candidates);
            }

            if (results.Count > 0)
            {
                // Handlers run before the list is returned to the caller.
                OnAlarm?.Invoke(results);
            }
            return results;
        }

        /// <summary>
        /// Kareyi inputSize x inputSize boyutuna getirir: RGB, 0..1, NCHW.
        /// </summary>
        private DenseTensor<float> ToTensor(Bitmap frame)
        {
            var tensor = new DenseTensor<float>(new[] { 1, 3, _inputSize, _inputSize });
            // A fixed 24bpp format gives a known three-bytes-per-pixel layout.
            using var resized = new Bitmap(_inputSize, _inputSize, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(resized))
            {
                // Stretches to a square, so the aspect ratio is not kept.
                g.DrawImage(frame, 0, 0, _inputSize, _inputSize);
            }

            var data = resized.LockBits(new Rectangle(0, 0, _inputSize, _inputSize), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                // Rows are read by Stride, which can be wider than width * 3 because of row
                // padding.
                var bytes = new byte[data.Stride * _inputSize];
                Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                for (int y = 0; y < _inputSize; y++)
                {
                    int row = y * data.Stride;
                    for (int x = 0; x < _inputSize; x++)
                    {
                        // 24bpp bellekte B, G, R sırasıyla durur
                        int p = row + x * 3;
                        // Channel 0 takes R from offset +2, so the tensor is in RGB order.
                        tensor[0, 0, y, x] = bytes[p + 2] / 255f;
                        tensor[0, 1, y, x] = bytes[p + 1] / 255f;
                        tensor[0, 2, y, x] = bytes[p] / 255f;
                    }
                }
            }
            finally
            {
                // In finally, so the bits are unlocked even if the copy throws.
                resized.UnlockBits(data);
            }
            return tensor;
        }

        private List<DetectionResult> ApplyNms(List<DetectionResult> candidates)
        {
            var kept = new List<DetectionResult>();
            // Greedy: the highest confidence is considered first.
            foreach (var d in candidates.OrderByDescending(c => c.Confidence))
            {
                // Only boxes with the same label suppress each other; an overlapping cat and
                // person are both kept.
                if (kept.Any(k => k.Label == d.Label && IoU(k, d) > _nmsThreshold)) continue;
                kept.Add(d);
            }
            return kept;
        }

        private static float IoU(DetectionResult a, DetectionResult b)
        {
            // Overlap width and height are clamped at 0 when boxes don't meet.
            float w = Math.Max(0, Math.Min(a.X2, b.X2) - Math.Max(a.X1, b.X1));
            float h = Math.Max(0, Math.Min(a.Y2, b.Y2) - Math.Max(a.Y1, b.Y1));
            float inter = w * h;
            float union = (a.X2 - a.X1) * (a.Y2 - a.Y1) + (b.X2 - b.X1) * (b.Y2 - b.Y1) - inter;
            // Two 10x10 boxes offset by 5 in x give 50 / 150 ≈ 0.33; a zero union gives 0.
            return union <= 0 ? 0f : inter / union;
        }

        public void Dispose()
        {
            // Null-conditional, so Dispose is a no-op when no session exists.
            _session?.Dispose();
        }
    }
}
