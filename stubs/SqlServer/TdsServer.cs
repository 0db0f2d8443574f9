// SQL Server 替身(stand-in)，仅供测试与示例使用：在127.0.0.1上以TDS 7.4应答System.Data.SqlClient，SQL交给SQLite执行。
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// SQL Server替身：只监听127.0.0.1，每个客户端连接一个线程、一个SQLite连接
    /// </summary>
    public sealed class TdsServer
    {
        private readonly string _file;
        private readonly ConcurrentDictionary<string, string> _procedures = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private TcpListener _listener;

        /// <param name="file">SQLite数据库文件</param>
        public TdsServer(string file)
        {
            _file = file;
        }

        /// <summary>
        /// 开始监听，返回端口(port为0时取一个空闲端口)
        /// </summary>
        public int Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client = _listener.AcceptTcpClient();
                new Thread(() => new Session(client, new SqliteRunner(_file, _procedures)).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>
    /// 写TDS令牌
    /// </summary>
    internal sealed class TdsWriter : BinaryWriter
    {
        public TdsWriter() : base(new MemoryStream())
        {
        }

        public byte[] ToArray() => ((MemoryStream)BaseStream).ToArray();

        public void BVarChar(string s)
        {
            Write((byte)s.Length);
            Write(Encoding.Unicode.GetBytes(s));
        }

        public void Done(byte token, int status, int command, long count)
        {
            Write(token);
            Write((ushort)status);
            Write((ushort)command);
            Write(count);
        }

        public void EnvChange(byte type, byte[] values)
        {
            Write((byte)0xE3);
            Write((ushort)(values.Length + 1));
            Write(type);
            Write(values);
        }

        public void Error(string message)
        {
            Write((byte)0xAA);
            Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
            // Every failure is reported as error number 50000, state 1 and class 16, whatever went
            // wrong. SQL Server instead reports the specific number of the error.
            Write(50000);
            Write((byte)1);
            Write((byte)16);
            Write((ushort)message.Length);
            Write(Encoding.Unicode.GetBytes(message));
            BVarChar("");
            BVarChar("");
            Write(1);
        }
    }

    /// <summary>
    /// 一个客户端连接：PRELOGIN、LOGIN7、SQL批处理、RPC、事务请求
    /// </summary>
    internal sealed class Session
    {
        private const int PacketSize = 4096;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly SqliteRunner _runner;
        private long _transaction;

        public Session(TcpClient client, SqliteRunner runner)
        {
            _client = client;
            _stream = client.GetStream();
            _runner = runner;
        }

        public void Run()
        {
            using (_client)
            using (_runner)
            {
                try
                {
                    Serve();
                }
                catch (IOException)
                {
                    // 客户端断开了连接
                }
            }
        }

        private void Serve()
        {
            while (true)
            {
                byte[] data = Receive(out byte type, out byte status);
                if ((status & 0x08) != 0) _runner.Reset();
                // In this stub, packet types other than the six listed get no reply, and the
                // client is left waiting. SQL Server answers them, bulk load for example.
                switch (type)
                {
                    case 0x12:
                        // VERSION、ENCRYPTION(2:不支持，不用TLS)、INSTOPT、MARS
                        Send(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0, 0 });
                        break;
                    case 0x10:
                        Send(Login(data));
                        break;
                    case 0x01:
                        Send(Respond(0xFD, w => _runner.Run(w, Encoding.Unicode.GetString(data, Headers(data), data.Length - Headers(data)), new List<Param>(), null, false)));
                        break;
                    case 0x03:
                        Send(Respond(0xFE, w => Rpc(w, data)));
                        break;
                    case 0x0E:
                        Send(Respond(0xFD, w => TransactionRequest(w, BitConverter.ToUInt16(data, Headers(data)))));
                        break;
                    case 0x06:
                        Send(Respond(0xFD, w => { }, 0x20));
                        break;
                }
            }
        }

        private static int Headers(byte[] data) => BitConverter.ToInt32(data, 0);

        private static byte[] Login(byte[] data)
        {
            string database = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
            // An empty database name always becomes master here. SQL Server instead uses the
            // login's default database.
            if (database.Length == 0) database = "master";
            const string program = "SQL Server stand-in";

            TdsWriter w = new TdsWriter();
            w.EnvChange(1, [(byte)database.Length, .. Encoding.Unicode.GetBytes(database), 0]);
            w.EnvChange(7, [(byte)TdsType.Collation.Length, .. TdsType.Collation, 0]);
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.BVarChar(program);
            w.Write(new byte[] { 16, 0, 0, 0 });
            w.Done(0xFD, 0, 0, 0);
            return w.ToArray();
        }

        /// <summary>
        /// RPC：sp_executesql(编号10)或按名称调用存储过程
        /// </summary>
        private void Rpc(TdsWriter w, byte[] data)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(data));
            r.BaseStream.Position = Headers(data);
            ushort length = r.ReadUInt16();
            string procedure = length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length * 2));
            // Procedure IDs other than 10, such as sp_prepare, are rejected by this stub. SQL
            // Server serves them.
            if (length == 0xFFFF && r.ReadUInt16() != 10) throw new NotSupportedException("The stand-in serves sp_executesql and named procedures only.");
            r.ReadUInt16();

            List<Param> ps = new List<Param>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                Param p = new Param { Name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)) };
                p.Output = (r.ReadByte() & 0x01) != 0;
                p.Type = TdsType.Read(r);
                p.Value = p.Type.ReadValue(r);
                ps.Add(p);
            }
            _runner.Run(w, procedure == null ? (string)ps[0].Value : null, ps, procedure, true);
        }

        /// <summary>
        /// 事务请求：5 开始、7 提交、8 回滚，以ENVCHANGE 8/9/10应答
        /// </summary>
        private void TransactionRequest(TdsWriter w, ushort request)
        {
            byte[] descriptor = BitConverter.GetBytes(request == 5 ? ++_transaction : _transaction);
            // The isolation level and transaction name in a begin request are not read. Each
            // transaction is a plain SQLite transaction, unlike SQL Server, which applies the
            // requested isolation level.
            _runner.Execute(request == 5 ? "BEGIN IMMEDIATE" : request == 7 ? "COMMIT" : "ROLLBACK");
            if (request == 5) w.EnvChange(8, [8, .. descriptor, 0]);
            else w.EnvChange(request == 7 ? (byte)9 : (byte)10, [0, 8, .. descriptor]);
        }

        /// <summary>
        /// 写一个应答；出错时只写ERROR与带错误位的DONE
        /// </summary>
        private static byte[] Respond(byte doneToken, Action<TdsWriter> body, int status = 0)
        {
            TdsWriter w = new TdsWriter();
            try
            {
                body(w);
            }
            catch (Exception e)
            {
                w = new TdsWriter();
                w.Error(e.Message);
                status |= 0x02;
            }
            w.Done(doneToken, status, 0, 0);
            return w.ToArray();
        }

        /// <summary>
        /// 读一个完整的请求(到状态位0x01的最后一个包)
        /// </summary>
        private byte[] Receive(out byte type, out byte status)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = status = 0;
            do
            {
                _stream.ReadExactly(header);
                if (message.Length == 0) { type = header[0]; status = header[1]; }
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                _stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private void Send(byte[] data)
        {
            byte id = 1;
            for (int offset = 0; offset < data.Length; offset += PacketSize - 8)
            {
                int n = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + n == data.Length;
                _stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 });
                _stream.Write(data, offset, n);
            }
        }
    }
}
