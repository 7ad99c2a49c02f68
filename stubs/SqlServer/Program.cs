// Stand-in for SQL Server, for running and testing the installer on machines where no SQL Server
// can be had. It is not SQL Server: it speaks just enough TDS 7.2 (MS-TDS) for SqlClient, answers
// SQL Server Browser requests (MC-SQLR) on UDP 1434 for one instance name, accepts one login, and
// carries out the SQL in SQLite, one file per database in the data folder (see Session.cs).
//
// Usage: dotnet SqlServer.dll <data folder> <tcp port> <instance name> <login> <password> [version]
// The version is 9.00.1399.06 (SQL Server 2005) unless given; from 11 on, sp_dboption is gone, as
// it is from SQL Server 2012 on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        public static string Version = "9.00.1399.06";
        public const int BrowserPort = 1434;

        public static int Main(string[] args)
        {
            if (args.Length != 5 && args.Length != 6)
            {
                Console.Error.WriteLine("usage: SqlServer <data folder> <tcp port> <instance name> <login> <password> [version]");
                return 2;
            }
            if (args.Length == 6)
                Version = args[5];
            var catalog = new Catalog(args[0]);
            int port = int.Parse(args[1]);
            string instance = args[2], login = args[3], password = args[4];

            // Every address of this machine: Mono resolves the machine name to the machine's own
            // non-loopback addresses, so <machine name>\instance arrives there.
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            // A second stand-in on this machine finds UDP 1434 taken and is reached by port only.
            try
            {
                var browser = new UdpClient(new IPEndPoint(IPAddress.Any, BrowserPort));
                new Thread(() => AnswerBrowser(browser, instance, port)) { IsBackground = true }.Start();
            }
            catch (SocketException)
            {
                Console.Error.WriteLine("UDP " + BrowserPort + " is taken: no SQL Server Browser answers");
            }
            Console.WriteLine("listening on port " + port + " as instance " + instance);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, catalog, login, password)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// CLNT_UCAST_INST (0x04, then the instance name): answers SVR_RESP (0x05, length) with the
        /// instance's TCP port, to the address the request came from.
        /// </summary>
        private static void AnswerBrowser(UdpClient udp, string instance, int port)
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = udp.Receive(ref from);
                if (request.Length < 2 || request[0] != 0x04)
                    continue;
                string asked = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
                if (!string.Equals(asked, instance, StringComparison.OrdinalIgnoreCase))
                    continue;
                byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Dns.GetHostName() + ";InstanceName;" + instance +
                    ";IsClustered;No;Version;" + Version + ";tcp;" + port + ";;");
                var reply = new byte[text.Length + 3];
                reply[0] = 0x05;
                reply[1] = (byte)text.Length;
                reply[2] = (byte)(text.Length >> 8);
                text.CopyTo(reply, 3);
                udp.Send(reply, reply.Length, from);
            }
        }

        private static void Serve(TcpClient client, Catalog catalog, string login, string password)
        {
            using (client)
            using (var session = new Session(catalog))
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        byte type, status;
                        byte[] message = Tds.Read(stream, out type, out status);
                        if (message == null)
                            return;
                        if ((status & 0x18) != 0)
                            session.Reset();
                        var reply = new Tds.Writer();
                        switch (type)
                        {
                            case 0x12:
                                Tds.Send(stream, Tds.PreLoginReply());
                                continue;
                            case 0x10:
                                bool ok = Login(message, session, login, password, reply);
                                Tds.Send(stream, reply.ToArray());
                                if (!ok)
                                    return;
                                continue;
                            case 0x01:
                            case 0x03:
                                Run(session, reply, type == 0x03, message);
                                break;
                            case 0x06:
                                reply.Done(0xFD, 0x20, 0);
                                break;
                            default:
                                reply.Done(0xFD, 0, 0);
                                break;
                        }
                        Tds.Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// LOGIN7: the password is obfuscated (each byte XOR 0xA5 after swapping its nibbles).
        /// </summary>
        private static bool Login(byte[] message, Session session, string login, string password, Tds.Writer reply)
        {
            string user = Tds.LoginField(message, 40, false);
            string given = Tds.LoginField(message, 44, true);
            string database = Tds.LoginField(message, 68, false);
            try
            {
                if (!string.Equals(user, login, StringComparison.OrdinalIgnoreCase) || given != password)
                    throw new SqlError(18456, "Login failed for user '" + user + "'.", 14);
                session.Login(database);
            }
            catch (SqlError e)
            {
                reply.Error(e);
                reply.Done(0xFD, 0x02, 0);
                return false;
            }
            reply.LoginAck(Version);
            reply.EnvChange(1, session.Database);
            reply.Collation();
            reply.EnvChange(4, Tds.PacketSize.ToString());
            reply.Done(0xFD, 0, 0);
            return true;
        }

        /// <summary>
        /// A batch ends with DONE; an RPC with its statement's DONEINPROC, RETURNSTATUS and DONEPROC.
        /// </summary>
        private static void Run(Session session, Tds.Writer reply, bool rpc, byte[] message)
        {
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            try
            {
                List<KeyValuePair<string, object>> parameters = null;
                string sql = rpc ? Tds.ExecuteSqlCall(message, out parameters) : Tds.BatchText(message);
                int affected;
                foreach (var result in session.Execute(sql, parameters, out affected))
                {
                    reply.Columns(result);
                    reply.Done(done, 0x11, result.Rows.Count, 0xC1);
                }
                if (rpc)
                {
                    reply.Done(done, (ushort)(affected >= 0 ? 0x11 : 0x01), Math.Max(affected, 0));
                    reply.ReturnStatus(0);
                    reply.Done(0xFE, 0, 0);
                }
                else
                {
                    reply.Done(done, (ushort)(affected >= 0 ? 0x10 : 0), Math.Max(affected, 0));
                }
            }
            catch (SqlError e)
            {
                reply.Error(e);
                reply.Done(rpc ? (byte)0xFE : done, 0x02, 0);
            }
        }
    }

    /// <summary>An error that reaches the client as an ERROR token, and there as SqlException.</summary>
    public class SqlError : Exception
    {
        public readonly int Number;
        public readonly byte Class;

        public SqlError(int number, string message, byte errorClass = 16) : base(message)
        {
            Number = number;
            Class = errorClass;
        }
    }
}
