// Stand-in for the host's framework (UC.Common): networking, pictures and logging.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UC.Common.Networking
{
	public class TcpClientFactory
	{
		public static TcpClientFactory Default { get; } = new();

		public async Task<(TcpClient, Stream)> Connect(string host, int port, TimeSpan timeout)
		{
			var client = new TcpClient();
			try
			{
				using var cts = new CancellationTokenSource(timeout);
				await client.ConnectAsync(host, port, cts.Token);
				return (client, client.GetStream());
			}
			catch
			{
				client.Dispose();
				throw;
			}
		}
	}
}

namespace UC.Common.Graphics
{
	public class RawImage
	{
		public RawImage(byte[] data)
		{
			Data = data;
		}

		public byte[] Data { get; }
	}
}

namespace UC.Common.Logging
{
	public static class Logger
	{
		public static void Trace(string message) => System.Diagnostics.Trace.WriteLine(message);

		public static void Exception(Exception ex, string source, string message, int level) => System.Diagnostics.Trace.WriteLine($"{source} {message} {level}: {ex}");
	}

	public enum DataDirection
	{
		Sent,
		Received
	}

	public static class DataLogger
	{
		public static void Log(string source, DataDirection direction, byte[] data, Encoding encoding) => Trace.WriteLine($"{source} {direction}: {encoding.GetString(data)}");
	}
}
