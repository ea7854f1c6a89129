using System;
using System.Threading;
using System.Threading.Tasks;
using GreeksFeed;
using Xunit;

// The client reads the feed's address from one process-wide setting: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calvoria.Tests
{
	// Starts the feed stand-in in-process and points the client at it, as the README's setting does.
	internal static class TestFeed
	{
		public const string Key = "test-key";

		/// <summary>
		/// Port 0 takes a free port, and Url then gives the one actually bound.
		/// </summary>
		public static async Task<Feed> StartAsync(string urls = "http://127.0.0.1:0")
		{
			Feed feed = await Feed.StartAsync(new[] { "--key", Key, "--urls", urls });
			// This is set on each start because the port changes, and it must be set before the
			// client negotiates.
			Environment.SetEnvironmentVariable("CALVORIA_NEGOTIATE_URL", feed.Url + "/v2/negotiate");
			return feed;
		}

		// Publishes the line once a client has joined its group; returns how many clients it went to.
		public static int PublishWhenJoined(Feed feed, string line, int seconds = 10)
		{
			int sent = 0;
			// Publish returns 0 until a client is in the group, so it is retried until then.
			Assert.True(SpinWait.SpinUntil(() => (sent = feed.Publish(line)) > 0, TimeSpan.FromSeconds(seconds)), "nobody joined the group of: " + line);
			return sent;
		}
	}
}
