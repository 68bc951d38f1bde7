// Stand-in for a CardOS 5.0 or 5.3 smart card (a device): connects to the vsmartcard-vpcd
// reader driver and answers its commands, so the program and its tests run without a card.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace VirtualCard
{
    public static class Program
    {
        /// <summary>
        /// Options: --type 5.0|5.3, --port (vpcd, 35963 the first reader), --state
        /// transport|activated, --pin, --puk, --transport-pin, --service-port (CRL, OCSP and
        /// time stamps on 127.0.0.1), --tsa-user, --tsa-password.
        /// </summary>
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>
            {
                { "--type", "5.0" }, { "--port", "35963" }, { "--state", "activated" },
                { "--pin", "123456" }, { "--puk", "12345678" }, { "--transport-pin", "12345" },
                { "--service-port", "0" }, { "--tsa-user", "tsa" }, { "--tsa-password", "secret" },
            };
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (!options.ContainsKey(args[i]))
                {
                    Console.Error.WriteLine("Unknown option {0}. Options: {1}", args[i], string.Join(" ", options.Keys));
                    return 2;
                }
                options[args[i]] = args[i + 1];
            }

            int servicePort = int.Parse(options["--service-port"]);
            var pki = new TestPki(options["--type"] == "5.3" ? "Max Mustermann" : "Erika Mustermann", servicePort);
            if (servicePort != 0)
                new PkiServices(pki, servicePort, options["--tsa-user"], options["--tsa-password"]).Start();
            var card = new Card(options["--type"] == "5.3", pki, options["--state"] == "transport",
                options["--pin"], options["--puk"], options["--transport-pin"]);
            Run(card, int.Parse(options["--port"]));
            return 0;
        }

        /// <summary>
        /// vpcd messages: a 2-byte big-endian length and a payload. A 1-byte payload is control
        /// (0 power off, 1 power on, 2 reset, 4 ATR); anything else is a command APDU.
        /// </summary>
        private static void Run(Card card, int port)
        {
            while (true)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", port))
                    using (var stream = client.GetStream())
                    {
                        Console.WriteLine("Card inserted into the vpcd reader on port {0}.", port);
                        while (true)
                        {
                            var message = Read(stream, 2);
                            var payload = Read(stream, (message[0] << 8) | message[1]);
                            byte[] answer = null;
                            if (payload.Length == 1)
                            {
                                if (payload[0] == 4)
                                    answer = card.Atr;
                                else
                                    card.Reset();
                            }
                            else
                            {
                                answer = card.Process(payload);
                            }
                            if (answer != null)
                            {
                                stream.Write(new[] { (byte)(answer.Length >> 8), (byte)answer.Length }, 0, 2);
                                stream.Write(answer, 0, answer.Length);
                            }
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is SocketException)
                {
                    card.Reset();
                    Thread.Sleep(500);
                }
            }
        }

        private static byte[] Read(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    throw new IOException("vpcd closed the connection.");
                read += n;
            }
            return buffer;
        }
    }
}
