/*
 * Loads calvoriaOrderflow the way the host does and feeds it lines published by the in-process
 * feed. Checks per-bar sums and their bounds, the value each indicator picks, the refusal and
 * error messages, and reconnection after a feed restart.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GreeksFeed;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;

namespace Calvoria.Tests
{
	// calvoriaOrderflow and its shared connection, driven through its states as the host does.
	public class IndicatorTests
	{
		/// <summary>
		/// Settings are set between SetDefaults and DataLoaded. A null apiKey keeps whatever key
		/// SetDefaults left, which the refusal test relies on.
		/// </summary>
		private static calvoriaOrderflow Load(string apiKey, string symbol,
			CalvoriaValueOrderFlow valueType = CalvoriaValueOrderFlow.Dex, CalvoriaDteType dte = CalvoriaDteType.DTE_0)
		{
			var indicator = new calvoriaOrderflow();
			indicator.SetState(State.SetDefaults);
			if (apiKey != null)
				indicator.APIKey = apiKey;
			indicator.ticker = symbol;
			indicator.ValueType = valueType;
			indicator.Dte = dte;
			indicator.SetState(State.DataLoaded);
			indicator.SetState(State.Realtime);
			return indicator;
		}

		// Runs the bar update at the bar until the bar's sum is the expected one.
		private static void AssertPlotReaches(calvoriaOrderflow indicator, int bar, double expected)
		{
			// Messages arrive on another thread, so this reruns the bar update until the sum
			// matches or 5 s pass. The Assert afterwards reports the value it last saw.
			SpinWait.SpinUntil(() =>
			{
				indicator.RunBarUpdate(bar);
				return indicator.Impulsions[0] == expected;
			}, TimeSpan.FromSeconds(5));
			Assert.Equal(expected, indicator.Impulsions[0]);
		}

		[Fact]
		public async Task Plots_the_sum_of_each_bars_order_flow_between_bounds()
		{
			Feed feed = await TestFeed.StartAsync();
			calvoriaOrderflow indicator = Load(TestFeed.Key, "SUM_TEST");

			TestFeed.PublishWhenJoined(feed, "SUM_TEST 1.5 9 9 9 9 9");
			AssertPlotReaches(indicator, 0, 1.5);
			feed.Publish("SUM_TEST -4 9 9 9 9 9");
			// The sum is 1.5 + -4 = -2.5, and the bounds below come out at 2.5 and -2.5.
			AssertPlotReaches(indicator, 0, -2.5);
			Assert.Equal(2.5, indicator.Values[1][0]);
			Assert.Equal(-2.5, indicator.Values[2][0]);

			indicator.RunBarUpdate(1);
			// A new bar starts at 0, while bar 0 keeps its -2.5 and is read one bar ago.
			Assert.Equal(0, indicator.Impulsions[0]);
			Assert.Equal(-2.5, indicator.Impulsions[1]);
			feed.Publish("SUM_TEST 3 9 9 9 9 9");
			// The plot shows 3, not 0.5, because only bar 1's messages count.
			AssertPlotReaches(indicator, 1, 3);

			indicator.SetState(State.Terminated);
			await feed.StopAsync();
		}

		[Fact]
		public async Task Indicators_with_one_key_and_symbol_share_one_connection_and_pick_their_value()
		{
			Feed feed = await TestFeed.StartAsync();
			var picks = new[]
			{
				Tuple.Create(CalvoriaValueOrderFlow.Dex, CalvoriaDteType.DTE_0, 1.0),
				Tuple.Create(CalvoriaValueOrderFlow.Gex, CalvoriaDteType.DTE_0, 2.0),
				Tuple.Create(CalvoriaValueOrderFlow.Convexity, CalvoriaDteType.DTE_0, 3.0),
				Tuple.Create(CalvoriaValueOrderFlow.Dex, CalvoriaDteType.DTE_1, 4.0),
				Tuple.Create(CalvoriaValueOrderFlow.Gex, CalvoriaDteType.DTE_1, 5.0),
				Tuple.Create(CalvoriaValueOrderFlow.Convexity, CalvoriaDteType.DTE_1, 6.0),
			};
			// Six indicators share one key and symbol, each picking one of the six values.
			var indicators = Array.ConvertAll(picks, pick => Load(TestFeed.Key, "PICK_TEST", pick.Item1, pick.Item2));

			// The feed counts one client, so all six share one socket.
			Assert.Equal(1, TestFeed.PublishWhenJoined(feed, "pick_test 1 2 3 4 5 6"));
			Assert.Equal(1, feed.Publish("PICK_TEST 1 2 3 4 5 6"));
			for (int index = 0; index < picks.Length; index++)
				AssertPlotReaches(indicators[index], 0, 2 * picks[index].Item3);

			// Each message reached each indicator once.
			Thread.Sleep(300);
			// A late extra delivery would raise a sum past twice its value, for example Dex DTE_0
			// from 2 to 3.
			for (int index = 0; index < picks.Length; index++)
				AssertPlotReaches(indicators[index], 0, 2 * picks[index].Item3);

			// The connection stays while one indicator is left, and closes with the last.
			for (int index = 1; index < indicators.Length; index++)
				indicators[index].SetState(State.Terminated);
			// One indicator is still loaded, so the socket is still in the group.
			Assert.Equal(1, feed.Publish("PICK_TEST 1 2 3 4 5 6"));
			indicators[0].SetState(State.Terminated);
			// The socket leaves the group only once the feed sees it close, so this waits for
			// that.
			Assert.True(SpinWait.SpinUntil(() => feed.Publish("PICK_TEST 1 2 3 4 5 6") == 0, TimeSpan.FromSeconds(5)));

			await feed.StopAsync();
		}

		[Fact]
		public async Task Refuses_a_placeholder_or_empty_key_and_prints_feed_errors()
		{
			Feed feed = await TestFeed.StartAsync();
			TextWriter console = Console.Out;
			var output = new StringWriter();
			// The error for the wrong key is printed later from another thread, so the output goes
			// through a synchronized writer.
			Console.SetOut(TextWriter.Synchronized(output));
			try
			{
				const string refusal = "[calvoria ERROR] Order-flow registration failed because the API key is not valid.";
				Load(null, "ERR_TEST").SetState(State.Terminated);
				Assert.Contains(refusal, output.ToString());
				// Clearing keeps the empty-key check from passing on the null-key output.
				output.GetStringBuilder().Clear();
				Load("", "ERR_TEST").SetState(State.Terminated);
				Assert.Contains(refusal, output.ToString());

				calvoriaOrderflow indicator = Load("wrong-key", "ERR_TEST");
				const string error = "[calvoria ERROR] Order-flow The negotiation API returned HTTP 401. (ERR_TEST)";
				// This waits for the message, which names the symbol in parentheses, and shows the
				// output so far if it never comes.
				Assert.True(SpinWait.SpinUntil(() => output.ToString().Contains(error), TimeSpan.FromSeconds(5)), output.ToString());
				indicator.SetState(State.Terminated);
			}
			finally
			{
				// This is restored even on failure, so later tests do not write into this buffer.
				Console.SetOut(console);
			}

			await feed.StopAsync();
		}

		[Fact]
		public async Task Reconnects_when_the_feed_comes_back()
		{
			Feed feed = await TestFeed.StartAsync();
			calvoriaOrderflow indicator = Load(TestFeed.Key, "RECONNECT_TEST");
			TestFeed.PublishWhenJoined(feed, "RECONNECT_TEST 1 0 0 0 0 0");
			AssertPlotReaches(indicator, 0, 1);

			string url = feed.Url;
			await feed.StopAsync();
			// The first start took a free port through port 0; restarting on the saved URL keeps
			// the negotiate address the same.
			feed = await TestFeed.StartAsync(url);

			// The manager waits 30 s after the disconnect before it negotiates again.
			TestFeed.PublishWhenJoined(feed, "RECONNECT_TEST 2 0 0 0 0 0", 45);
			// The sum is 3: the 1 from before the restart plus 2, because bar 0 keeps its sum
			// across the reconnect.
			AssertPlotReaches(indicator, 0, 3);

			indicator.SetState(State.Terminated);
			await feed.StopAsync();
		}
	}
}
