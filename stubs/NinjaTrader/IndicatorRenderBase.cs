// Stand-in for NinjaTrader 8's indicator base class: not NinjaTrader's code. It holds the members that
// the indicators under src/ use, and the host's part (SetState, RunBarUpdate) that NinjaTrader itself
// plays when it loads an indicator on a chart.
using System;
using System.Collections.Generic;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.Gui.NinjaScript
{
	public abstract class IndicatorRenderBase
	{
		private readonly List<Series<double>> values = new List<Series<double>>();

		public State State { get; private set; }
		public string Description { get; set; }
		public string Name { get; set; }
		public Calculate Calculate { get; set; }
		public bool IsOverlay { get; set; }
		public bool DisplayInDataBox { get; set; }
		public bool DrawOnPricePanel { get; set; }
		public bool DrawHorizontalGridLines { get; set; }
		public bool DrawVerticalGridLines { get; set; }
		public bool PaintPriceMarkers { get; set; }
		public ScaleJustification ScaleJustification { get; set; }
		public bool IsSuspendedWhileInactive { get; set; }

		// The bar being updated; -1 before the first bar update.
		public int CurrentBar { get; private set; } = -1;

		// One series a plot, in the order the plots were added.
		public IReadOnlyList<Series<double>> Values { get { return values; } }

		/// <summary>
		/// Stroke, style and name are ignored here. NinjaTrader uses them to draw and label the
		/// plot.
		/// </summary>
		protected void AddPlot(Stroke stroke, PlotStyle plotStyle, string name)
		{
			values.Add(new Series<double>(this));
		}

		// NinjaTrader's output window.
		public void Print(string message)
		{
			Console.WriteLine(message);
		}

		protected virtual void OnStateChange()
		{
		}

		protected virtual void OnBarUpdate()
		{
		}

		// The host moves the indicator to a state and lets it react.
		public void SetState(State state)
		{
			State = state;
			OnStateChange();
		}

		// The host runs the indicator's bar update for the given bar.
		public void RunBarUpdate(int bar)
		{
			CurrentBar = bar;
			OnBarUpdate();
		}
	}
}
