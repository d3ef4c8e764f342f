// Part of the SQL Server stand-in: the TDS tokens of its replies, little-endian as TDS has them.
using System.Text;
using System.Text.Json;

namespace Stubs.SqlServer;

/// <summary>Builds the token stream of one reply.</summary>
internal sealed class TdsTokens
{
    public const ushort DoneFinal = 0x00, DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    public const ushort SelectCommand = 0xC1;

    private readonly MemoryStream _buffer = new();
    private readonly BinaryWriter _out;

    public TdsTokens()
    {
        _out = new BinaryWriter(_buffer, Encoding.Unicode);
    }

    public byte[] ToArray() => _buffer.ToArray();

    /// <summary>ERROR: number, state, class, message, server name, procedure name and line.</summary>
    public void Error(int number, byte severity, string message, int line = 1) => WithLength(0xAA, w =>
    {
        w.Write(number);
        w.Write((byte)1);
        w.Write(severity);
        UsVarChar(w, message);
        // The server name is constant and the procedure name is empty, and the state byte written
        // above is always 1, whereas SQL Server sends real values for each.
        BVarChar(w, "stand-in");
        BVarChar(w, "");
        w.Write(line);
    });

    /// <summary>LOGINACK for TDS 7.4.</summary>
    public void LoginAck() => WithLength(0xAD, w =>
    {
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        BVarChar(w, "SQL Server stand-in");
        // The product version is a constant here, where SQL Server reports its own build.
        w.Write(new byte[] { 16, 0, 0, 0 });
    });

    public void Done(ushort status, ushort command, long rows)
    {
        _out.Write((byte)0xFD);
        _out.Write(status);
        _out.Write(command);
        _out.Write(rows);
    }

    /// <summary>
    /// COLMETADATA for columns of type 's' nvarchar(max), 'b' bigint, 'i' int, 'f' float or
    /// 't' bit, all nullable.
    /// </summary>
    public void ColumnMetadata(IReadOnlyList<string> names, char[] types)
    {
        _out.Write((byte)0x81);
        _out.Write((ushort)names.Count);
        for (int i = 0; i < names.Count; i++)
        {
            _out.Write(0u); // UserType
            _out.Write((ushort)0x0001); // nullable
            switch (types[i])
            {
                case 's':
                    _out.Write((byte)0xE7);
                    _out.Write((ushort)0xFFFF); // max: values go as partly length-prefixed chunks
                    // Every string column reports this one constant collation, whereas SQL Server
                    // sends each column's own collation.
                    _out.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); // Latin1_General, CI, AS
                    break;
                case 'f': _out.Write(new byte[] { 0x6D, 8 }); break;
                case 't': _out.Write(new byte[] { 0x68, 1 }); break;
                case 'i': _out.Write(new byte[] { 0x26, 4 }); break;
                default: _out.Write(new byte[] { 0x26, 8 }); break;
            }
            BVarChar(_out, names[i]);
        }
    }

    /// <summary>ROW: each value in the form its column's type takes; null for SQL NULL.</summary>
    public void Row(char[] types, object?[] values)
    {
        _out.Write((byte)0xD1);
        for (int i = 0; i < types.Length; i++)
        {
            object? value = values[i];
            switch (types[i])
            {
                case 's' when value is null:
                    _out.Write(ulong.MaxValue);
                    break;
                case 's':
                    byte[] text = Encoding.Unicode.GetBytes((string)value);
                    _out.Write((ulong)text.Length);
                    if (text.Length > 0)
                    {
                        _out.Write(text.Length);
                        _out.Write(text);
                    }
                    _out.Write(0); // last chunk
                    break;
                case var _ when value is null:
                    _out.Write((byte)0);
                    break;
                case 'f':
                    _out.Write((byte)8);
                    _out.Write((double)value);
                    break;
                case 't':
                    _out.Write((byte)1);
                    _out.Write((bool)value);
                    break;
                case 'i':
                    _out.Write((byte)4);
                    _out.Write((int)(long)value);
                    break;
                default:
                    _out.Write((byte)8);
                    _out.Write((long)value);
                    break;
            }
        }
    }

    /// <summary>A data file value as its column's type takes it.</summary>
    public static object? FromJson(JsonElement value, char type) => value.ValueKind switch
    {
        JsonValueKind.Null => null,
        _ when type == 's' => value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText(),
        _ when type == 'f' => value.GetDouble(),
        _ when type == 't' => value.GetBoolean(),
        _ => value.GetInt64(),
    };

    private void WithLength(byte token, Action<BinaryWriter> body)
    {
        var data = new MemoryStream();
        using (var writer = new BinaryWriter(data, Encoding.Unicode, leaveOpen: true))
        {
            body(writer);
        }
        _out.Write(token);
        _out.Write((ushort)data.Length);
        _out.Write(data.ToArray());
    }

    private static void UsVarChar(BinaryWriter w, string text)
    {
        w.Write((ushort)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    private static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }
}
