// Stand-in for the user's mail server, the one alert emails are sent to: an SMTP receiver on
// 127.0.0.1 that keeps each message it is handed as an .eml file in a folder and prints one line
// per message. It takes any sender, recipient and sign-in (AUTH PLAIN/LOGIN) and offers no TLS:
// point the app's SMTP settings at it with SSL off.
//   SmtpReceiver.exe [port] [folder]    (defaults: 2525, %TEMP%/GardeVio-SmtpStandIn/inbox)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SmtpReceiver
{
    public static class Program
    {
        // Latin-1 maps every byte to one char, so a message is written back byte for byte.
        private static readonly Encoding Bytes = Encoding.GetEncoding(28591);
        private static string _folder;
        private static int _count;

        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 2525;
            _folder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "GardeVio-SmtpStandIn", "inbox");
            Directory.CreateDirectory(_folder);

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"SMTP stand-in on 127.0.0.1:{port}, messages kept in {_folder}. Ctrl+C stops it.");
            Console.CancelKeyPress += (s, e) => listener.Stop();
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    Task.Run(() => Serve(client));
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            return 0;
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Bytes))
            using (var writer = new StreamWriter(stream, Bytes) { NewLine = "\r\n", AutoFlush = true })
            {
                try
                {
                    writer.WriteLine("220 localhost SMTP stand-in ready");
                    string from = null;
                    var to = new List<string>();
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string verb = line.Split(' ')[0].ToUpperInvariant();
                        string rest = line.Length > verb.Length ? line.Substring(verb.Length).Trim() : "";
                        switch (verb)
                        {
                            case "EHLO":
                                writer.WriteLine("250-localhost");
                                writer.WriteLine("250 AUTH PLAIN LOGIN");
                                break;
                            case "HELO":
                                writer.WriteLine("250 localhost");
                                break;
                            case "AUTH":
                                string mechanism = rest.Split(' ')[0].ToUpperInvariant();
                                if (mechanism == "LOGIN")
                                {
                                    writer.WriteLine("334 VXNlcm5hbWU6");
                                    reader.ReadLine();
                                    writer.WriteLine("334 UGFzc3dvcmQ6");
                                    reader.ReadLine();
                                }
                                else if (mechanism == "PLAIN" && !rest.Contains(" "))
                                {
                                    writer.WriteLine("334 ");
                                    reader.ReadLine();
                                }
                                // Any AUTH is answered 235 without looking at the name or password
                                // it carries, even for an unknown mechanism. A real SMTP server
                                // checks the credentials and answers 535 when they are wrong.
                                writer.WriteLine("235 2.7.0 Authentication successful");
                                break;
                            case "MAIL":
                                from = Address(rest);
                                to.Clear();
                                writer.WriteLine("250 2.1.0 OK");
                                break;
                            case "RCPT":
                                to.Add(Address(rest));
                                writer.WriteLine("250 2.1.5 OK");
                                break;
                            // DATA is taken even when no MAIL or RCPT came before it, and the
                            // message is kept with a null sender or no recipients. A real SMTP
                            // server answers 503 (bad sequence of commands) in that case.
                            case "DATA":
                                writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                                var data = new StringBuilder();
                                while ((line = reader.ReadLine()) != null && line != ".")
                                    data.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
                                Keep(from, to, data.ToString());
                                writer.WriteLine("250 2.0.0 Message accepted");
                                break;
                            case "RSET":
                                from = null;
                                to.Clear();
                                writer.WriteLine("250 2.0.0 OK");
                                break;
                            case "NOOP":
                                writer.WriteLine("250 2.0.0 OK");
                                break;
                            case "QUIT":
                                writer.WriteLine("221 2.0.0 Bye");
                                return;
                            default:
                                writer.WriteLine("502 5.5.2 Command not implemented");
                                break;
                        }
                    }
                }
                catch (IOException) { }
            }
        }

        /// <summary>The address in "FROM:&lt;a@b&gt; SIZE=..." or "TO:&lt;a@b&gt;".</summary>
        private static string Address(string argument)
        {
            int start = argument.IndexOf('<'), end = argument.IndexOf('>');
            return start >= 0 && end > start ? argument.Substring(start + 1, end - start - 1) : argument.Substring(argument.IndexOf(':') + 1).Trim();
        }

        private static void Keep(string from, List<string> to, string message)
        {
            string path = Path.Combine(_folder, $"{DateTime.Now:yyyyMMdd_HHmmss}_{Interlocked.Increment(ref _count):D3}.eml");
            File.WriteAllText(path, message, Bytes);
            string subject = "";
            foreach (var header in message.Split(new[] { "\r\n" }, StringSplitOptions.None))
            {
                if (header.Length == 0) break;
                if (header.StartsWith("Subject:", StringComparison.OrdinalIgnoreCase)) subject = header.Substring(8).Trim();
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {from} -> {string.Join(", ", to)}: {subject} ({path})");
        }
    }
}
