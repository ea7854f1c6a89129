// Does NinjaTrader's part for one chart: loads calvoriaOrderflow with the settings given as arguments
// (API key, symbol, value type, DTE), runs its bar update once a second with a new bar every 5 updates,
// and prints its three plots. Enter, or the end of standard input, removes it from the chart.
using System;
using System.Threading.Tasks;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;

var indicator = new calvoriaOrderflow();
indicator.SetState(State.SetDefaults);
if (args.Length > 0) indicator.APIKey = args[0];
if (args.Length > 1) indicator.ticker = args[1];
if (args.Length > 2) indicator.ValueType = Enum.Parse<CalvoriaValueOrderFlow>(args[2], true);
if (args.Length > 3) indicator.Dte = Enum.Parse<CalvoriaDteType>(args[3], true);
indicator.SetState(State.DataLoaded);
indicator.SetState(State.Realtime);

// ReadLine returns null at the end of input, which also completes this task, so either Enter or
// end of input ends the loop.
Task<string> stop = Task.Run(Console.ReadLine);
for (int update = 0; !stop.IsCompleted; update++)
{
	// update / 5 keeps each bar for five one-second updates: updates 0 to 4 run bar 0, and 5 to 9
	// run bar 1.
	indicator.RunBarUpdate(update / 5);
	Console.WriteLine("bar " + indicator.CurrentBar + ": Impulsions " + indicator.Values[0][0] +
		", UpperBound " + indicator.Values[1][0] + ", LowerBound " + indicator.Values[2][0]);
	stop.Wait(1000);
}

indicator.SetState(State.Terminated);
