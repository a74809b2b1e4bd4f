/*
 * Builds the model bytes from the inside out with small protobuf encoders: tensor, then node, then
 * graph, then model. Msg concatenates encoded fields, and Bytes nests a message under a tag and
 * length prefix. The result goes to a uniquely named temp file whose path is returned for the
 * caller to delete.
 */
using System.Text;

namespace HikvisionDVRViewer.Tests;

/// <summary>
/// Küçük bir ONNX modeli yazar: girişi [1, 3, size, size] float olan, çıkışı sabit bir tensör
/// (tek Constant düğümü) olan bir graf. Protobuf baytları elle kodlanır.
/// </summary>
internal static class TinyOnnxModel
{
    public static string Write(int inputSize, long[] outputDims, float[] output)
    {
        var raw = new byte[output.Length * 4];
        // Each float is copied as its raw 4-byte memory image to form the tensor's data.
        Buffer.BlockCopy(output, 0, raw, 0, raw.Length);
        var tensor = Msg(outputDims.Select(d => Int(1, d)).Append(Int(2, 1)).Append(Bytes(9, raw)).ToArray());
        var constant = Msg(Str(2, "output0"), Str(4, "Constant"),
            Bytes(5, Msg(Str(1, "value"), Bytes(5, tensor), Int(20, 4))));
        var graph = Msg(Bytes(1, constant), Str(2, "tiny"),
            Bytes(11, ValueInfo("images", new long[] { 1, 3, inputSize, inputSize })),
            Bytes(12, ValueInfo("output0", outputDims)));
        var model = Msg(Int(1, 8), Bytes(7, graph), Bytes(8, Msg(Str(1, ""), Int(2, 17))));

        var path = Path.Combine(Path.GetTempPath(), $"tiny-{Guid.NewGuid():N}.onnx");
        File.WriteAllBytes(path, model);
        return path;
    }

    // ValueInfoProto { name = 1, type = 2 { tensor_type = 1 { elem_type = 1, shape = 2 { dim = 1 { dim_value = 1 } } } } }
    private static byte[] ValueInfo(string name, long[] dims) =>
        Msg(Str(1, name), Bytes(2, Bytes(1, Msg(Int(1, 1), Bytes(2, Msg(dims.Select(d => Bytes(1, Int(1, d))).ToArray()))))));

    /// <summary>
    /// A message body is just its encoded fields back to back; nesting only happens when Bytes
    /// wraps it.
    /// </summary>
    private static byte[] Msg(params byte[][] fields) => fields.SelectMany(f => f).ToArray();

    private static byte[] Int(int field, long value) => Tag(field, 0).Concat(Varint((ulong)value)).ToArray();

    private static byte[] Str(int field, string value) => Bytes(field, Encoding.UTF8.GetBytes(value));

    private static byte[] Bytes(int field, byte[] value) => Tag(field, 2).Concat(Varint((ulong)value.Length)).Concat(value).ToArray();

    /// <summary>
    /// The tag packs the field number and wire type: field 9 with wire type 2 gives 9 &lt;&lt; 3 |
    /// 2 = 74.
    /// </summary>
    private static byte[] Tag(int field, int wireType) => Varint((ulong)(field << 3 | wireType));

    private static byte[] Varint(ulong value)
    {
        var bytes = new List<byte>();
        do
        {
            byte b = (byte)(value & 0x7F);
            value >>= 7;
            // Seven bits go in each byte, lowest group first, with the high bit set while more
            // groups follow, so 300 becomes 0xAC 0x02.
            bytes.Add(value != 0 ? (byte)(b | 0x80) : b);
        } while (value != 0);
        return bytes.ToArray();
    }
}
