/* CalsaZa.exe listens on this computer only (127.0.0.1). It serves the
   protocol simulator page that is built into the program, and accepts a
   WebSocket connection from that page once the page sends the pairing code.

   Run it and leave the window open. Close the window to stop the bridge. */

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ObdeVel.Bridge
{
    static partial class Program
    {
        const string Version = "2.0";
        static string token;
        static int port = 8502;
        /// <summary>
        /// These origins are compared exactly, ordinal and case-sensitive, against the WebSocket
        /// Origin header, and --origin adds more.
        /// </summary>
        static readonly HashSet<string> Allowed = new HashSet<string>(StringComparer.Ordinal)
        {
            "https://simulator.example",
            "https://www.simulator.example",
        };
        static readonly Regex LocalOrigin =
            new Regex(@"^https?://(localhost|127\.0\.0\.1|\[::1\])(:\d+)?\z", RegexOptions.CultureInvariant);

        static int Main(string[] args)
        {
            bool openBrowser = true;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    // Each option that takes a value consumes the next argument. A missing value
                    // or a port that is not a number throws, and the catch turns that into exit
                    // code 1. Trailing slashes are trimmed from --origin so the entry can equal an
                    // Origin header exactly.
                    if (args[i] == "--port") port = int.Parse(args[++i]);
                    else if (args[i] == "--token") token = args[++i];
                    else if (args[i] == "--origin") Allowed.Add(args[++i].TrimEnd('/'));
                    else if (args[i] == "--no-browser") openBrowser = false;
                    else throw new ArgumentException("Unknown option " + args[i]);
                }
            }
            catch (Exception ex)
            {
                return Fail("Bad options: " + ex.Message +
                            "\nUse: CalsaZa.exe [--port 8502] [--token code] [--origin https://site] [--no-browser]");
            }
            // Without --token a new random code is made on each run.
            if (string.IsNullOrEmpty(token)) token = RandomCode();

            TcpListener listener;
            try
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.ExclusiveAddressUse = true;
                listener.Start();
            }
            catch (Exception ex)
            {
                return Fail("Could not start the bridge on port " + port + ": " + ex.Message +
                            "\nIs the bridge already running?");
            }

            try { Console.Title = "CalsaZa"; } catch (IOException) { }
            string url = "http://127.0.0.1:" + port + "/" + HomePage;
            Log.Line(new string('=', 62));
            Log.Line("  CalsaZa " + Version);
            Log.Line("  Simulator    : " + url);
            Log.Line("  Pairing code : " + token);
            Log.Line("  Keep this window open. Close it to stop the bridge.");
            Log.Line(new string('=', 62));
            if (openBrowser)
            {
                // The code is put in the URL fragment, which browsers keep on the client side and
                // do not send in the request, so the page can read it.
                try { Process.Start(url + "#code=" + Uri.EscapeDataString(token)); }
                catch (Exception) { Log.Line("Could not open the browser. Open the address above yourself."); }
            }

            // Accepting blocks Main's thread, while each client is served on the thread pool
            // without being awaited, so one slow page does not hold up others. Main returns only
            // through the failure paths above.
            while (true)
            {
                TcpClient page = listener.AcceptTcpClientAsync().GetAwaiter().GetResult();
                Task.Run(() => Serve(page));
            }
        }

        static int Fail(string message)
        {
            Log.Line(message);
            Log.Flush();
            // Waits for Enter only when input is not redirected, so scripted runs exit at once.
            if (!Console.IsInputRedirected)
            {
                Console.WriteLine("Press Enter to close.");
                Console.ReadLine();
            }
            return 1;
        }

        static string RandomCode()
        {
            byte[] raw = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(raw);
            // Four random bytes become eight lowercase hex digits; for example, bytes 0A FF 10 3C
            // give 0aff103c.
            return BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant();
        }

        static bool SameCode(string given)
        {
            string a = (given ?? "").Trim().ToLowerInvariant();
            string b = token.ToLowerInvariant();
            // Every character is compared even after a mismatch, and a difference in length sets
            // diff through the XOR of the lengths. The modulo keeps b's index in range when the
            // given code is longer. Example: with token ab12cd34, the input " AB12CD35 " trims and
            // lowers to ab12cd35. Only the last pair differs, so diff is nonzero and the result is
            // false.
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i % b.Length];
            return diff == 0;
        }

        /* One connection: a plain page request, or a WebSocket from the
           simulator that has to send the pairing code within 15 seconds. */
        async static Task Serve(TcpClient page)
        {
            Session session = null;
            try
            {
                NetworkStream stream = page.GetStream();
                // The timer closes the socket after 15 seconds, and leaving the using block
                // disposes it. So the limit covers only the handshake and the hello message, and a
                // paired session has no time limit.
                using (Timer drop = new Timer(_ => page.Close(), null, 15000, Timeout.Infinite))
                {
                    if (!await Handshake(stream)) return;            // a plain page visit, or refused
                    session = new Session(stream);
                    var hello = Parse(await session.Read());
                    // The first message must be a JSON object whose type is hello and whose token
                    // matches. JSON that is not an object, or a missing field, is refused here,
                    // while malformed JSON throws and ends the connection.
                    if (hello == null || Text(hello, "type") != "hello" ||
                        !SameCode(Text(hello, "token")))
                    {
                        await Task.Delay(1000);                      // make guessing slow
                        await session.Send("type", "error", "message", "Wrong pairing code");
                        return;
                    }
                }
                await session.Send("type", "ready", "version", Version);
                while (true)
                {
                    string message = await session.Read();
                    if (message == null) break;
                    // A failure while handling one message is sent back to the page and the loop
                    // goes on. A failure while reading or sending ends the connection through the
                    // outer catch.
                    try { await session.Handle(Parse(message)); }
                    catch (Exception ex) { await session.Send("type", "error", "message", ex.GetBaseException().Message); }
                }
            }
            catch (Exception) { }
            finally
            {
                // Runs on every exit path, including a refused pairing code and the timer closing
                // the socket.
                if (session != null) session.Close();
                page.Close();
            }
        }

        static Dictionary<string, object> Parse(string json)
        {
            if (json == null) return null;
            // Returns null when the text is valid JSON but not an object, such as an array or a
            // number.
            return new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
        }

        public static string Text(Dictionary<string, object> message, string name)
        {
            // Returns null when the field is missing or holds something other than a string, such
            // as a number.
            object value; return message.TryGetValue(name, out value) ? value as string : null;
        }
    }
}
