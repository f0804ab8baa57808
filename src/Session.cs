/*
 * Bridges one browser page, over a WebSocket stream it has already accepted, to one device link at
 * a time: an outgoing TCP or TLS connection, a TCP listener with many clients, a UDP socket, or a
 * serial port. Read decodes the page's masked frames into text messages, and Handle acts on the
 * parsed messages; each opener calls Close first, so only one link is ever live. Background loops
 * (Pump, Accept, ReceiveUdp, ReadSerial) push device bytes back as hex "data" messages through
 * Send. All outgoing frames share sendLock. A loop stops when the field it checks no longer points
 * at its own object, so a replaced link retires quietly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ObdeVel.Bridge {
	class Session {
		const int MaxMessage = 65536;
		const int MaxPeers = 200;
		readonly NetworkStream page;
		/// <summary>
		/// Serializes whole frames, because pumps, the UDP loop and the serial thread may all call
		/// Send at once and interleaved writes would corrupt the WebSocket stream.
		/// </summary>
		readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
		/// <summary>
		/// Id 0 is the single outgoing TCP connection; listener clients get ids from nextId, which
		/// UDP peers share, so ids never collide within a session.
		/// </summary>
		readonly ConcurrentDictionary<int, Peer> peers = new ConcurrentDictionary<int, Peer>();
		readonly ConcurrentDictionary<int, IPEndPoint> udpPeers = new ConcurrentDictionary<int, IPEndPoint>();
		volatile TcpListener server;
		volatile UdpClient udp;
		volatile SerialPort serial;
		Thread serialReader;
		int nextId;

		public Session(NetworkStream page) { this.page = page; }

		/// <summary>
		/// Loops because ReadAsync may return fewer bytes than asked; a zero-byte read means the
		/// page closed, which surfaces as EndOfStreamException.
		/// </summary>
		async Task<byte[]> ReadExactly(int count) {
			byte[] data = new byte[count];
			for (int done = 0; done < count; ) {
				int n = await page.ReadAsync(data, done, count - done);
				if (n == 0) throw new EndOfStreamException();
				done += n;
			}
			return data;
		}

		/// <summary>
		/// Returns null on a close frame, an unmasked frame or an over-long message, which the
		/// caller treats as the end of the session.
		/// </summary>
		public async Task<string> Read() {
			var ms = new MemoryStream();
			for (;;) {
				byte[] head = await ReadExactly(2);
				int opcode = head[0] & 15;
				long length = head[1] & 127;
				// Lengths 126 and 127 mean the real length follows in 2 or 8 big-endian bytes, for
				// example 7E 01 00 gives 256.
				if (length == 126 || length == 127) {
					byte[] extended = await ReadExactly(length == 126 ? 2 : 8);
					length = 0;
					foreach (byte b in extended) length = (length << 8) | b;
				}
				// The limit counts bytes already gathered from earlier fragments, so three
				// 30000-byte fragments fail on the third, because 60000 + 30000 exceeds 65536.
				if ((head[1] & 128) == 0 || length < 0 || length > MaxMessage - ms.Length) return null;
				byte[] mask = await ReadExactly(4);
				byte[] body = await ReadExactly((int)length);
				for (int i = 0; i < body.Length; i++) body[i] ^= mask[i % 4];
				if (opcode == 8) return null;
				// A ping is answered with a pong carrying the same body, and reading goes on
				// without adding it to the message.
				if (opcode == 9) { await SendFrame(10, body); continue; }
				if (opcode == 10) continue;
				ms.Write(body, 0, body.Length);
				// Only the frame with the final bit set completes the message; continuation
				// fragments keep appending to ms.
				if ((head[0] & 128) != 0) return Encoding.UTF8.GetString(ms.ToArray());
			}
		}

		async Task SendFrame(int opcode, byte[] payload) {
			var frame = new MemoryStream();
			frame.WriteByte((byte)(128 | opcode));
			// A 300-byte payload is written as 126, 0x01, 0x2C; payloads under 126 bytes put the
			// length straight in the second byte.
			if (payload.Length < 126) frame.WriteByte((byte)payload.Length);
			else if (payload.Length < MaxMessage) { frame.WriteByte(126); frame.WriteByte((byte)(payload.Length >> 8)); frame.WriteByte((byte)payload.Length); }
			else { frame.WriteByte(127); for (int s = 56; s >= 0; s -= 8) frame.WriteByte((byte)((long)payload.Length >> s)); }
			frame.Write(payload, 0, payload.Length);
			byte[] data = frame.ToArray();
			await sendLock.WaitAsync();
			try { await page.WriteAsync(data, 0, data.Length); }
			finally { sendLock.Release(); }
		}

		/// <summary>
		/// Arguments alternate key and value, so Send("type", "ports") serializes to
		/// {"type":"ports"}. Write failures are swallowed, so device loops keep running after the
		/// page goes away and end through their own checks.
		/// </summary>
		public async Task Send(params object[] pairs) {
			var message = new Dictionary<string, object>();
			for (int i = 0; i < pairs.Length; i += 2) message[(string)pairs[i]] = pairs[i + 1];
			try { await SendFrame(1, Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(message))); }
			catch (IOException) { }
			catch (ObjectDisposedException) { }
		}

		/// <summary>
		/// Two lowercase hex digits per byte: 0A FF becomes "0aff".
		/// </summary>
		static string Hex(byte[] data, int count) { return BitConverter.ToString(data, 0, count).Replace("-", "").ToLowerInvariant(); }

		async Task Pump(int id, Peer peer) {
			var buffer = new byte[4096];
			try {
				for (int n; (n = await peer.Stream.ReadAsync(buffer, 0, buffer.Length)) > 0; )
					await Send("type", "data", "client", id, "hex", Hex(buffer, n));
			} catch (IOException) {
			} catch (ObjectDisposedException) {
			} catch (InvalidOperationException) {
			}
			Peer removed;
			// The reference check stops an old pump from removing a newer connection stored under
			// the same id. If Close or a "drop" removed the entry first, no second close message
			// is sent.
			if (peers.TryGetValue(id, out removed) && ReferenceEquals(removed, peer) && peers.TryRemove(id, out removed)) {
				peer.Tcp.Close();
				if (id == 0) await Send("type", "closed", "message", "The device closed the connection");
				else await Send("type", "client_close", "client", id);
			}
		}

		/// <summary>
		/// On timeout the owning TcpClient is closed to abort the pending work, and the
		/// continuation observes its later fault so it is not left as an unobserved task exception.
		/// </summary>
		static async Task Within(Task work, int milliseconds, TcpClient owner) {
			Task finished = await Task.WhenAny(work, Task.Delay(milliseconds));
			if (!ReferenceEquals(finished, work)) {
				owner.Close();
				work.ContinueWith(
					t => { GC.KeepAlive(t.Exception); },
					TaskContinuationOptions.OnlyOnFaulted);
				throw new TimeoutException("Connection timed out");
			}
			await work;
		}

		async Task Connect(string host, int port, bool tls) {
			Close();
			TcpClient tcp = new TcpClient();
			Stream stream;
			try {
				await Within(tcp.ConnectAsync(host, port), 5000, tcp);
				stream = tcp.GetStream();
				if (tls) {
					var secure = new SslStream(stream);
					// Only TLS 1.2 is offered, with the host name used for server name and
					// certificate matching; the final argument turns off revocation checking.
					await Within(secure.AuthenticateAsClientAsync(host, null, SslProtocols.Tls12, false), 8000, tcp);
					stream = secure;
				}
			} catch {
				tcp.Close();
				throw;
			}
			var peer = new Peer { Tcp = tcp, Stream = stream };
			peers[0] = peer;
			await Send("type", "connected", "host", host, "port", port);
			Log.Line("Connected to " + host + ":" + port + (tls ? " (TLS)" : ""));
			// The pump is started without awaiting, so Handle returns while data keeps flowing.
			_ = Pump(0, peer);
		}

		static List<string> LocalAddresses(bool network) {
			var addresses = new List<string> { "127.0.0.1" };
			if (!network) return addresses;
			try {
				foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName())) {
					if (address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address)) addresses.Add(address.ToString());
				}
			} catch (SocketException) {
			}
			return addresses;
		}

		async Task Listen(int port, bool network) {
			Close();
			IPAddress address = network ? IPAddress.Any : IPAddress.Loopback;
			TcpListener listener = new TcpListener(address, port);
			listener.ExclusiveAddressUse = true;
			listener.Start();
			server = listener;
			await Send("type", "listening", "port", port, "addresses", LocalAddresses(network));
			Log.Line("Listening on TCP " + (network ? "0.0.0.0" : "127.0.0.1") + ":" + port);
			_ = Accept(listener);
		}

		async Task Accept(TcpListener listener) {
			try {
				while (ReferenceEquals(server, listener)) {
					TcpClient client = await listener.AcceptTcpClientAsync();
					// A connection accepted just as the listener is replaced, or beyond MaxPeers,
					// is closed at once instead of being reported.
					if (!ReferenceEquals(server, listener) || peers.Count >= MaxPeers) { client.Close(); continue; }
					int id = Interlocked.Increment(ref nextId);
					string endpoint = client.Client.RemoteEndPoint.ToString();
					var peer = new Peer { Tcp = client, Stream = client.GetStream() };
					peers[id] = peer;
					await Send("type", "client_open", "client", id, "peer", endpoint);
					Log.Line("Client connected from " + endpoint);
					_ = Pump(id, peer);
				}
			} catch (SocketException) {
			} catch (ObjectDisposedException) {
			} catch (InvalidOperationException) {
			}
		}

		/// <summary>
		/// In client mode the first IPv4 address of the host becomes the fixed peer with id 0. The
		/// socket binds to loopback for a local-scope server or a loopback peer, and to all
		/// interfaces otherwise; local port 0 lets the system choose, and the chosen port is
		/// reported back.
		/// </summary>
		async Task OpenUdp(Dictionary<string, object> message) {
			Close();
			bool serverMode = Program.Text(message, "mode") == "server";
			bool wildcard = Program.Text(message, "scope") == "network";
			IPEndPoint fixedPeer = null;
			int localPort = Number(message, "localPort", 0);
			if (localPort < 0 || localPort > 65535) throw new ArgumentException("Local port must be 0-65535");
			if (!serverMode) {
				string hostName = (Program.Text(message, "host") ?? "").Trim();
				int remotePort = Port(message);
				IPAddress[] addresses = await Dns.GetHostAddressesAsync(hostName);
				foreach (IPAddress address in addresses) {
					if (address.AddressFamily == AddressFamily.InterNetwork) {
						fixedPeer = new IPEndPoint(address, remotePort);
						break;
					}
				}
				if (fixedPeer == null) throw new ArgumentException("No IPv4 address for " + hostName);
			}
			bool loopback = serverMode ? !wildcard : IPAddress.IsLoopback(fixedPeer.Address);
			var socket = new UdpClient(AddressFamily.InterNetwork);
			try {
				socket.ExclusiveAddressUse = true;
				socket.Client.Bind(new IPEndPoint(loopback ? IPAddress.Loopback : IPAddress.Any, localPort));
				socket.EnableBroadcast = true;
				const int SIO_UDP_CONNRESET = -1744830452;
				// Set before ReceiveUdp starts, because any SocketException there ends the receive
				// loop for good. The control code exists only on Windows.
				if (Environment.OSVersion.Platform == PlatformID.Win32NT)
					socket.Client.IOControl(SIO_UDP_CONNRESET, new byte[4], null);
			} catch {
				socket.Close();
				throw;
			}
			udp = socket;
			if (fixedPeer != null) udpPeers[0] = fixedPeer;
			int port = ((IPEndPoint)socket.Client.LocalEndPoint).Port;
			await Send("type", "udp_ready", "port", port, "addresses", LocalAddresses(serverMode && wildcard));
			Log.Line("UDP open on port " + port);
			_ = ReceiveUdp(socket);
		}

		async Task ReceiveUdp(UdpClient socket) {
			// Gives each new sender endpoint a lasting id; once MaxPeers senders are known,
			// datagrams from further ones are dropped without notice.
			var senderIds = new Dictionary<string, int>();
			try {
				while (ReferenceEquals(udp, socket)) {
					UdpReceiveResult result = await socket.ReceiveAsync();
					string endpoint = result.RemoteEndPoint.ToString();
					int id;
					if (!udpPeers.TryGetValue(0, out IPEndPoint fixedPeer) || fixedPeer.ToString() != endpoint) {
						if (!senderIds.TryGetValue(endpoint, out id)) {
							if (senderIds.Count >= MaxPeers) continue;
							id = Interlocked.Increment(ref nextId);
							senderIds[endpoint] = id;
							udpPeers[id] = result.RemoteEndPoint;
							await Send("type", "client_open", "client", id, "peer", endpoint);
						}
					} else id = 0;
					// At most the first 30000 bytes of a datagram are sent to the page.
					await Send("type", "data", "client", id, "peer", endpoint, "hex", Hex(result.Buffer, Math.Min(result.Buffer.Length, 30000)));
				}
			} catch (SocketException) {
			} catch (ObjectDisposedException) {
			} catch (InvalidOperationException) {
			}
		}

		static string[] PortNames() {
			List<string> names = new List<string>();
			foreach (string name in SerialPort.GetPortNames()) if (!names.Contains(name)) names.Add(name);
			// Sorting by length first puts COM2 before COM10, which plain ordinal order would
			// reverse.
			names.Sort((a, b) => a.Length == b.Length ? string.CompareOrdinal(a, b) : a.Length.CompareTo(b.Length));
			return names.ToArray();
		}

		async Task OpenSerial(Dictionary<string, object> message) {
			Close();
			string name = Program.Text(message, "name") ?? "";
			// Only a name from the current system list is opened.
			if (Array.IndexOf(PortNames(), name) < 0) throw new ArgumentException("Choose a COM port from the list");
			string parity = Program.Text(message, "parity");
			var port = new SerialPort(name,
				Number(message, "baud", 9600),
				parity == "even" ? Parity.Even : parity == "odd" ? Parity.Odd : Parity.None,
				Number(message, "dataBits", 8),
				Number(message, "stopBits", 1) == 2 ? StopBits.Two : StopBits.One);
			// The short read timeout lets the reader thread return from Read every 100 ms to see
			// whether Close replaced the port.
			port.ReadTimeout = 100;
			port.WriteTimeout = 2000;
			port.DtrEnable = true;
			port.RtsEnable = true;
			port.Open();
			serial = port;
			await Send("type", "opened", "name", name);
			Log.Line("Opened " + name + " at " + port.BaudRate + " baud");
			// A dedicated background thread does blocking reads, so it neither holds up the
			// session nor keeps the process alive.
			serialReader = new Thread(() => ReadSerial(port));
			serialReader.IsBackground = true;
			serialReader.Start();
		}

		void ReadSerial(SerialPort port) {
			var buffer = new byte[4096];
			string error = null;
			// Checking the field catches Close() while this thread is outside
			// Read. A long timeout here would delay browser shutdown for seconds.
			while (ReferenceEquals(serial, port) && error == null) {
				try {
					int n = port.Read(buffer, 0, buffer.Length);
					if (n > 0) Send("type", "data", "client", 0, "hex", Hex(buffer, n)).GetAwaiter().GetResult();
				} catch (TimeoutException) {
				} catch (Exception exception) {
					error = exception.Message;
				}
			}
			try { port.Close(); } catch (Exception) { }
			// Do not overwrite a newly chosen port after Close or reconnect.
			if (error != null && ReferenceEquals(serial, port)) {
				serial = null;
				Send("type", "closed", "message", "COM port lost: " + error).GetAwaiter().GetResult();
			}
		}

		/// <summary>
		/// Clearing each field before closing its object makes the loops watching it stop instead
		/// of reporting an error. The join waits up to 1.5 seconds for the serial reader to close
		/// its port, and is skipped when Close runs on that thread, since a thread cannot join
		/// itself.
		/// </summary>
		public void Close() {
			TcpListener listener = server;
			server = null;
			if (listener != null) listener.Stop();
			UdpClient socket = udp;
			udp = null;
			if (socket != null) socket.Close();
			udpPeers.Clear();
			foreach (int id in peers.Keys) {
				Peer peer;
				if (peers.TryRemove(id, out peer)) peer.Tcp.Close();
			}
			serial = null;
			Thread reader = serialReader;
			serialReader = null;
			if (reader != null && !ReferenceEquals(reader, Thread.CurrentThread)) reader.Join(1500);
		}

		static int Number(Dictionary<string, object> message, string name, int fallback) {
			object value;
			if (!message.TryGetValue(name, out value)) return fallback;
			// JavaScriptSerializer gives whole JSON numbers as int when they fit, so fractions,
			// strings and very large numbers are all rejected.
			if (value is int) return (int)value;
			throw new ArgumentException(name + " must be a whole number");
		}

		static int Port(Dictionary<string, object> message) {
			int port = Number(message, "port", 0);
			if (port < 1 || port > 65535) throw new ArgumentException("Port must be 1-65535");
			return port;
		}

		static byte[] FromHex(string hex) {
			if (hex == null || hex.Length % 2 != 0) throw new ArgumentException("Bad data");
			byte[] data = new byte[hex.Length / 2];
			// A non-hex pair such as "zz" makes Convert.ToByte throw a FormatException.
			for (int i = 0; i < data.Length; i++) data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
			return data;
		}

		/// <summary>
		/// The open link is chosen in order serial, UDP, TCP; for serial the client id is ignored,
		/// and an unknown UDP or TCP id sends nothing.
		/// </summary>
		async Task Write(int client, byte[] data) {
			SerialPort com = serial;
			if (com != null) { com.Write(data, 0, data.Length); return; }
			UdpClient socket = udp;
			if (socket != null) {
				IPEndPoint endpoint;
				if (udpPeers.TryGetValue(client, out endpoint))
					await socket.SendAsync(data, data.Length, endpoint);
				return;
			}
			Peer peer;
			if (!peers.TryGetValue(client, out peer)) return;
			// The peer's Gate keeps two sends to the same client from overlapping on its stream.
			await peer.Gate.WaitAsync();
			try { await peer.Stream.WriteAsync(data, 0, data.Length); }
			finally { peer.Gate.Release(); }
		}

		public async Task Handle(Dictionary<string, object> message) {
			if (message == null) throw new ArgumentException("Bad message");
			string type = Program.Text(message, "type");
			if (type == "connect") {
				string host = (Program.Text(message, "host") ?? "").Trim();
				if (host.Length == 0) throw new ArgumentException("Enter a host name or IP address");
				object tls;
				await Connect(host, Port(message), message.TryGetValue("tls", out tls) && tls is bool && (bool)tls);
			} else if (type == "listen") await Listen(Port(message), Program.Text(message, "scope") == "network");
			else if (type == "udp") await OpenUdp(message);
			else if (type == "serial") await OpenSerial(message);
			else if (type == "ports") await Send("type", "ports", "ports", PortNames());
			else if (type == "send") await Write(Number(message, "client", 0), FromHex(Program.Text(message, "hex")));
			else if (type == "drop") {
				int id = Number(message, "client", 0);
				Peer peer;
				// Removing the entry first means the pump for that client finds it gone and sends
				// no second client_close.
				if (peers.TryRemove(id, out peer)) {
					peer.Tcp.Close();
					await Send("type", "client_close", "client", id);
				}
			} else if (type == "close") Close();
		}
	}
}
