using System.Buffers.Binary;
using System.Text;

namespace Knautschzone.Server;

/// <summary>
/// Builds a message body. Numbers are little-endian, like the frame length that Build writes
/// with BitConverter; strings are UTF-8 behind a U16 byte count.
/// </summary>
internal sealed class Writer
{
    private readonly MemoryStream _buf = new();

    public void U8(byte v) => _buf.WriteByte(v);

    public void U16(ushort v)
    {
        Span<byte> b = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(b, v);
        _buf.Write(b);
    }

    public void U32(uint v)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(b, v);
        _buf.Write(b);
    }

    public void F32(float v)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteSingleLittleEndian(b, v);
        _buf.Write(b);
    }

    public void Str(string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        U16((ushort)bytes.Length);
        Bytes(bytes);
    }

    public void Bytes(byte[] b) => _buf.Write(b);

    public byte[] ToArray() => _buf.ToArray();
}

/// <summary>
/// Reads a message body written by <see cref="Writer"/>. A read past the end, or a string longer
/// than its limit, clears Ok; such reads and all later ones give 0 or "".
/// </summary>
internal sealed class Reader
{
    private readonly byte[] _data;
    private int _pos;

    public Reader(byte[] data, int offset)
    {
        _data = data;
        _pos = offset;
    }

    public bool Ok { get; private set; } = true;

    public int Remaining => Ok ? Math.Max(0, _data.Length - _pos) : 0;

    private ReadOnlySpan<byte> Take(int n)
    {
        if (!Ok || _data.Length - _pos < n) { Ok = false; return default; }
        var span = _data.AsSpan(_pos, n);
        _pos += n;
        return span;
    }

    public byte U8() { var b = Take(1); return Ok ? b[0] : (byte)0; }

    public ushort U16() { var b = Take(2); return Ok ? BinaryPrimitives.ReadUInt16LittleEndian(b) : (ushort)0; }

    public uint U32() { var b = Take(4); return Ok ? BinaryPrimitives.ReadUInt32LittleEndian(b) : 0; }

    public float F32() { var b = Take(4); return Ok ? BinaryPrimitives.ReadSingleLittleEndian(b) : 0; }

    public string Str(int maxBytes)
    {
        int len = U16();
        if (Ok && len > maxBytes) Ok = false;
        var b = Take(len);
        return Ok ? Encoding.UTF8.GetString(b) : "";
    }
}
