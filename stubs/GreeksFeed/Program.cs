// Stand-in for calvoria's feed (see Feed.cs): each line typed on standard input,
// "TICKER dex gex convexity oneDex oneGex oneConvexity", is published to that ticker's group.
using System;
using GreeksFeed;

Feed feed = await Feed.StartAsync(args);
Console.WriteLine("Negotiate URL: " + feed.Url + "/v2/negotiate");

string line;
while ((line = Console.ReadLine()) != null)
{
	try
	{
		Console.WriteLine("Sent to " + feed.Publish(line) + " client(s).");
	}
	catch (Exception exception)
	{
		Console.Error.WriteLine("Skipped \"" + line + "\": " + exception.Message);
	}
}

await feed.WaitForShutdownAsync();
