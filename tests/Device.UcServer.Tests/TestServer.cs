using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Device.UcServer.Client;
using UC.Common.Device.Json;
using UcServer;
using Xunit;

namespace Device.UcServer.Tests
{
	/// <summary>
	/// Starts a server stand-in of its own on a free loopback port, and signs clients in.
	/// </summary>
	static class TestServer
	{
		public static Server Start()
		{
			var server = new Server(Path.Combine(AppContext.BaseDirectory, "data.json"));
			server.Start(0);
			return server;
		}

		public static async Task<UcClient> Client(Server server, string username = "alice", string password = "alice-pw")
		{
			var client = new UcClient { Host = "127.0.0.1", Port = server.Port };
			await client.Connect();
			await client.Login("YOUR_APP_KEY", username, password);
			return client;
		}

		/// <summary>
		/// Loads a device as the host does, and waits until it is ready.
		/// </summary>
		public static async Task<UcServerDevice> Device(Server server, string username, string password, string extension, Dictionary<string, string> customData = null)
		{
			var device = new UcServerDevice();
			await device.Load(new DeviceLoadInfo { Id = "YOUR_DEVICE_ID", Host = "127.0.0.1", Port = server.Port, Username = username, Password = password, Extension = extension, CustomData = customData ?? new() });
			await Until(() => device.IsReady);
			return device;
		}

		public static async Task Until(Func<bool> condition)
		{
			for (int i = 0; i < 200 && !condition(); i++)
			{
				await Task.Delay(25);
			}
			Assert.True(condition());
		}
	}
}
