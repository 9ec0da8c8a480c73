// Stand-in for SQL Server, for trying and testing CalleZa; it is not SQL Server.
// Usage: TdsServer.exe PORT ROWSFILE
// It speaks the part of TDS (the public MS-TDS specification) that SqlClient uses for CalleZa: it
// answers PRELOGIN (encryption not supported) and LOGIN7, and executes each RPC request (a stored
// procedure call) by appending one line to ROWSFILE: the procedure's name, then each parameter as
// name=value, tab-separated. Parameters may be int, datetime or varchar, as SqlClient sends them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TdsServer {
    public static class Program {
        private static readonly Encoding Varchar = Encoding.GetEncoding(1252);

        // Latin1_General_CI_AS: LCID 0x0409 with its comparison flags, sort id 0 (code page 1252).
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x00 };

        private static readonly Object rowsLock = new Object();

        public static void Main(String[] args) {
            TcpListener listener = new TcpListener(IPAddress.Loopback, Int32.Parse(args[0]));
            listener.Start();
            while (true) {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, args[1])).Start();
            }
        }

        private static void Serve(TcpClient client, String rowsFile) {
            using (client) {
                Stream stream = client.GetStream();
                uint tdsVersion = 0;
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null) {
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter tokens = new BinaryWriter(reply, Encoding.Unicode);
                    if (type == 0x12) {
                        // PRELOGIN: VERSION and ENCRYPTION options, then the terminator.
                        tokens.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
                    }
                    else if (type == 0x10) {
                        tdsVersion = BitConverter.ToUInt32(message, 4);
                        EnvChange(tokens, 1, Text("CalleZa"), Text("master"));
                        EnvChange(tokens, 7, Bytes(Collation), Bytes(new byte[0]));
                        byte[] progName = Text("TdsServer");
                        tokens.Write((byte)0xAD);
                        tokens.Write((ushort)(1 + 4 + progName.Length + 4));
                        tokens.Write((byte)1);
                        tokens.Write(BitConverter.GetBytes(tdsVersion), 0, 4);
                        Array.Reverse(reply.GetBuffer(), (int)reply.Position - 4, 4);
                        tokens.Write(progName);
                        tokens.Write(new byte[] { 16, 0, 0, 0 });
                        EnvChange(tokens, 4, Text(BitConverter.ToUInt32(message, 8).ToString()), Text("4096"));
                        Done(tokens, 0xFD, 0, tdsVersion);
                    }
                    else if (type == 0x03) {
                        String row = ExecuteRpc(new BinaryReader(new MemoryStream(message), Encoding.Unicode), tdsVersion);
                        lock (rowsLock) { File.AppendAllText(rowsFile, row + "\n"); }
                        tokens.Write((byte)0x79);
                        tokens.Write(0);
                        Done(tokens, 0xFE, 1, tdsVersion);
                    }
                    else {
                        return;
                    }
                    // One packet of type 0x04 (tabular result) with the end-of-message status.
                    byte[] header = { 0x04, 0x01, (byte)((reply.Length + 8) >> 8), (byte)(reply.Length + 8), 0, 0, 1, 0 };
                    stream.Write(header, 0, 8);
                    stream.Write(reply.GetBuffer(), 0, (int)reply.Length);
                }
            }
        }

        /// <summary>The payload of one message, joined from its packets; null at the end of the stream.</summary>
        private static byte[] ReadMessage(Stream stream, out byte type) {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do {
                if (!ReadFully(stream, header, 8)) { return null; }
                type = header[0];
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, payload, payload.Length)) { return null; }
                message.Write(payload, 0, payload.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int count) {
            for (int read = 0, n; read < count; read += n) {
                if ((n = stream.Read(buffer, read, count - read)) == 0) { return false; }
            }
            return true;
        }

        private static String ExecuteRpc(BinaryReader rpc, uint tdsVersion) {
            if (tdsVersion >= 0x72000000) {
                // ALL_HEADERS, whose first DWORD is its own total length.
                rpc.BaseStream.Position = rpc.ReadUInt32();
            }
            int nameLength = rpc.ReadUInt16();
            if (nameLength == 0xFFFF) { throw new NotSupportedException("procedure id " + rpc.ReadUInt16()); }
            List<String> row = new List<String> { new String(rpc.ReadChars(nameLength)) };
            rpc.ReadUInt16();
            while (rpc.BaseStream.Position < rpc.BaseStream.Length) {
                String name = new String(rpc.ReadChars(rpc.ReadByte()));
                rpc.ReadByte();
                row.Add(name + "=" + (ReadValue(rpc) ?? "NULL"));
            }
            return String.Join("\t", row);
        }

        private static String ReadValue(BinaryReader rpc) {
            byte type = rpc.ReadByte();
            if (type == 0x26) {
                // INTNTYPE: maximum length, then the length (0 for null) and a little-endian integer.
                rpc.ReadByte();
                switch (rpc.ReadByte()) {
                    case 0: return null;
                    case 1: return rpc.ReadByte().ToString();
                    case 2: return rpc.ReadInt16().ToString();
                    case 4: return rpc.ReadInt32().ToString();
                    default: return rpc.ReadInt64().ToString();
                }
            }
            if (type == 0x6F) {
                // DATETIMNTYPE: days since 1900-01-01 and 1/300 seconds since midnight.
                rpc.ReadByte();
                if (rpc.ReadByte() == 0) { return null; }
                DateTime day = new DateTime(1900, 1, 1).AddDays(rpc.ReadInt32());
                return day.AddMilliseconds(Math.Round(rpc.ReadUInt32() * 10 / 3.0)).ToString("yyyy-MM-dd HH:mm:ss.fff");
            }
            if (type == 0xA7) {
                // BIGVARCHARTYPE: maximum length and collation, then the length (0xFFFF for null) and the bytes.
                rpc.ReadUInt16();
                rpc.ReadBytes(5);
                int length = rpc.ReadUInt16();
                return length == 0xFFFF ? null : Varchar.GetString(rpc.ReadBytes(length));
            }
            throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
        }

        private static void EnvChange(BinaryWriter tokens, byte type, byte[] newValue, byte[] oldValue) {
            tokens.Write((byte)0xE3);
            tokens.Write((ushort)(1 + newValue.Length + oldValue.Length));
            tokens.Write(type);
            tokens.Write(newValue);
            tokens.Write(oldValue);
        }

        /// <summary>B_VARCHAR: a length in characters, then UTF-16.</summary>
        private static byte[] Text(String value) {
            byte[] text = Encoding.Unicode.GetBytes(value);
            return Bytes(text, (byte)value.Length);
        }

        /// <summary>B_VARBYTE: a length in bytes, then the bytes.</summary>
        private static byte[] Bytes(byte[] value, int length = -1) {
            byte[] bytes = new byte[value.Length + 1];
            bytes[0] = (byte)(length < 0 ? value.Length : length);
            value.CopyTo(bytes, 1);
            return bytes;
        }

        /// <summary>DONE or DONEPROC; the row count is a ULONGLONG from TDS 7.2 on.</summary>
        private static void Done(BinaryWriter tokens, byte token, long rowCount, uint tdsVersion) {
            tokens.Write(token);
            tokens.Write((ushort)(rowCount > 0 ? 0x10 : 0));
            tokens.Write((ushort)0);
            if (tdsVersion >= 0x72000000) { tokens.Write(rowCount); } else { tokens.Write((int)rowCount); }
        }
    }
}
