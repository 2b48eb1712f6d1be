// Stand-in for the game's ZPackage: values written to and read back from one byte buffer, in order.
using System.IO;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private BinaryWriter W => new BinaryWriter(m_stream, System.Text.Encoding.UTF8, true);
    private BinaryReader R => new BinaryReader(m_stream, System.Text.Encoding.UTF8, true);

    public ZPackage() { }
    public ZPackage(byte[] data) { m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }
    public byte[] GetArray() => m_stream.ToArray();

    public void Write(int value) => W.Write(value);
    public void Write(byte value) => W.Write(value);
    public void Write(bool value) => W.Write(value);
    public void Write(float value) => W.Write(value);
    public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
    public int ReadInt() => R.ReadInt32();
    public byte ReadByte() => R.ReadByte();
    public bool ReadBool() => R.ReadBoolean();
    public float ReadSingle() => R.ReadSingle();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() => (int)m_stream.Length;
}
