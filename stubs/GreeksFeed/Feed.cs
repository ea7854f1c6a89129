// Stand-in for calvoria's feed: its negotiate API and the Web PubSub service behind it, on 127.0.0.1.
// Not calvoria's code: written from what CalvoRiaOrderflowClient asks of it. It accepts one API key,
// puts each WebSocket that sends joinGroup into that group, and publishes order-flow lines to a group.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GreeksFeed
{
	public sealed class Feed
	{
		private const string HubPath = "/client/hubs/orderflow";

		private readonly WebApplication app;
		private readonly string key;
		private readonly string prefix;
		private readonly HashSet<WebSocket> sockets = new HashSet<WebSocket>();
		private readonly Dictionary<string, HashSet<WebSocket>> groups = new Dictionary<string, HashSet<WebSocket>>();

		private Feed(WebApplication app, string key, string prefix)
		{
			this.app = app;
			this.key = key;
			this.prefix = prefix;
		}

		// The address it listens on, such as http://127.0.0.1:5080.
		public string Url { get { return app.Urls.First(); } }

		// Arguments: --key K (required), --prefix P (default calvoria), --urls U (default http://127.0.0.1:5080).
		public static async Task<Feed> StartAsync(string[] args)
		{
			WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
			string key = builder.Configuration["key"];
			if (string.IsNullOrWhiteSpace(key))
				throw new ArgumentException("Start the feed with --key K, the one API key it accepts.");

			if (builder.Configuration["urls"] == null)
				builder.WebHost.UseUrls("http://127.0.0.1:5080");

			// Clients are sent a close frame when the feed stops; those that do not answer are dropped soon after.
			builder.Services.Configure<HostOptions>(options => options.ShutdownTimeout = TimeSpan.FromSeconds(2));

			var feed = new Feed(builder.Build(), key, builder.Configuration["prefix"] ?? "calvoria");
			feed.app.UseWebSockets();
			feed.app.MapGet("/v2/negotiate", feed.Negotiate);
			feed.app.Map(HubPath, feed.ServeClientAsync);
			feed.app.Lifetime.ApplicationStopping.Register(feed.CloseAll);
			await feed.app.StartAsync();
			return feed;
		}

		public Task StopAsync()
		{
			return app.StopAsync();
		}

		public Task WaitForShutdownAsync()
		{
			return app.WaitForShutdownAsync();
		}

		// Publishes "TICKER dex gex convexity oneDex oneGex oneConvexity" to the ticker's group;
		// returns how many clients it went to.
		public int Publish(string line)
		{
			string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length != 7)
				throw new FormatException("Expected: TICKER dex gex convexity oneDex oneGex oneConvexity");

			string ticker = parts[0].ToUpperInvariant();
			var stream = new MemoryStream();
			var output = new CodedOutputStream(stream);
			output.WriteTag(1, WireFormat.WireType.Varint);
			output.WriteInt64(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
			output.WriteTag(2, WireFormat.WireType.LengthDelimited);
			output.WriteString(ticker);
			for (int index = 1; index < parts.Length; index++)
			{
				output.WriteTag(31 + index, WireFormat.WireType.Varint);
				output.WriteSInt32((int)Math.Round(decimal.Parse(parts[index], CultureInfo.InvariantCulture) * 100));
			}
			output.Flush();

			var any = new Any
			{
				TypeUrl = "type.googleapis.com/orderflow_proto.Orderflow",
				Value = ByteString.CopyFrom(stream.ToArray())
			};
			string group = prefix + "_" + ticker + "_orderflow_orderflow";
			byte[] frame = JsonSerializer.SerializeToUtf8Bytes(new
			{
				type = "message",
				from = "group",
				group = group,
				dataType = "binary",
				data = Convert.ToBase64String(any.ToByteArray())
			});

			lock (sockets)
			{
				HashSet<WebSocket> members;
				if (!groups.TryGetValue(group, out members))
					return 0;

				foreach (WebSocket socket in members)
					socket.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();

				return members.Count;
			}
		}

		private IResult Negotiate(HttpContext context)
		{
			if (context.Request.Headers.Authorization != "Basic " + key)
				return Results.Unauthorized();

			return Results.Json(new
			{
				websocket_urls = new { orderflow = "ws://" + context.Request.Host + HubPath },
				prefix = prefix
			});
		}

		private async Task ServeClientAsync(HttpContext context)
		{
			WebSocket socket = await context.WebSockets.AcceptWebSocketAsync("json.webpubsub.azure.v1");
			lock (sockets)
				sockets.Add(socket);

			var buffer = new byte[4096];
			try
			{
				while (true)
				{
					var message = new MemoryStream();
					WebSocketReceiveResult result;
					do
					{
						result = await socket.ReceiveAsync(buffer, CancellationToken.None);
						message.Write(buffer, 0, result.Count);
					}
					while (!result.EndOfMessage);

					if (result.MessageType == WebSocketMessageType.Close)
						break;

					using (JsonDocument document = JsonDocument.Parse(message.ToArray()))
					{
						JsonElement root = document.RootElement;
						// Anything but joinGroup is ignored here. The Web PubSub service also acts
						// on leaveGroup and sendToGroup, and it acknowledges a joinGroup that
						// carries an ackId.
						if (root.GetProperty("type").GetString() != "joinGroup")
							continue;

						string group = root.GetProperty("group").GetString();
						lock (sockets)
						{
							HashSet<WebSocket> members;
							if (!groups.TryGetValue(group, out members))
								groups[group] = members = new HashSet<WebSocket>();
							members.Add(socket);
						}
					}
				}

				if (socket.State == WebSocketState.CloseReceived)
					await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed", CancellationToken.None);
			}
			catch (WebSocketException)
			{
				// The client went away without the close handshake, as it does when stopped: drop it.
			}
			finally
			{
				lock (sockets)
				{
					sockets.Remove(socket);
					foreach (HashSet<WebSocket> members in groups.Values)
						members.Remove(socket);
				}
			}
		}

		private void CloseAll()
		{
			lock (sockets)
			{
				foreach (WebSocket socket in sockets)
					socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "feed stopping", CancellationToken.None).GetAwaiter().GetResult();
			}
		}
	}
}
