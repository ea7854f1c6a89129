using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using GreeksFeed;
using NinjaTrader.NinjaScript.Indicators;
using orderflow_proto;
using Xunit;

namespace Calvoria.Tests
{
	public class ClientTests
	{
		[Fact]
		public async Task Streams_its_tickers_order_flow_until_the_feed_stops()
		{
			Feed feed = await TestFeed.StartAsync();
			var client = new CalvoRiaOrderflowClient();
			var received = new BlockingCollection<Orderflow>();
			var connected = new ManualResetEventSlim();
			var disconnected = new ManualResetEventSlim();
			client.Connected += (sender, args) => connected.Set();
			client.Disconnected += (sender, args) => disconnected.Set();
			client.OrderflowReceived += (sender, args) => received.Add(args.Message);

			// The padded lower-case symbol must still reach the ES_SPX group, because the feed
			// names groups by the upper-cased ticker; the receipts below depend on it.
			await client.StartAsync(TestFeed.Key, "tests", " es_spx ", CancellationToken.None);
			Assert.True(connected.IsSet);

			// Publish returns 0 until the feed has handled the client's joinGroup, so this retries
			// until the join has landed.
			TestFeed.PublishWhenJoined(feed, "ES_SPX 1.5 -2 3.25 4 5 -6.01");
			// Nobody joined the NQ_NDX group, so this goes to no one.
			Assert.Equal(0, feed.Publish("NQ_NDX 9 9 9 9 9 9"));
			// Publish upper-cases the ticker, so this lower-case line reaches the same group.
			feed.Publish("es_spx -0.25 0 0 0 0 7.77");

			Orderflow first, second, third;
			Assert.True(received.TryTake(out first, 5000));
			Assert.True(received.TryTake(out second, 5000));
			Assert.Equal("ES_SPX", first.Ticker);
			// The feed sends hundredths, so 1.5 travels as 150 and -6.01 as -601.
			Assert.Equal(new[] { 1.5, -2, 3.25, 4, 5, -6.01 }, new[] { first.DexOrderflowValue, first.GexOrderflowValue,
				first.ConvexityOrderflowValue, first.OneDexOrderflowValue, first.OneGexOrderflowValue, first.OneConvexityOrderflowValue });
			Assert.Equal(-0.25, second.DexOrderflowValue);
			Assert.Equal(7.77, second.OneConvexityOrderflowValue);
			// The empty 500 ms wait shows that the NQ_NDX line never arrived and nothing came
			// twice.
			Assert.False(received.TryTake(out third, 500));

			await feed.StopAsync();
			// Stopping runs the feed's CloseAll, which sends the close frame that ends the
			// client's connection.
			Assert.True(disconnected.Wait(5000));
			client.Dispose();
		}

		[Fact]
		public async Task StartAsync_refuses_an_empty_key_or_instrument_and_a_negotiation_error()
		{
			Feed feed = await TestFeed.StartAsync();
			var client = new CalvoRiaOrderflowClient();

			await Assert.ThrowsAsync<ArgumentException>(() => client.StartAsync(" ", "tests", "ES_SPX", CancellationToken.None));
			await Assert.ThrowsAsync<ArgumentException>(() => client.StartAsync(TestFeed.Key, "tests", "", CancellationToken.None));
			var error = await Assert.ThrowsAsync<InvalidOperationException>(
				() => client.StartAsync("wrong-key", "tests", "ES_SPX", CancellationToken.None));
			// The feed answers 401 when the Authorization header is not "Basic " plus its key.
			Assert.Equal("The negotiation API returned HTTP 401.", error.Message);

			await feed.StopAsync();
		}
	}
}
