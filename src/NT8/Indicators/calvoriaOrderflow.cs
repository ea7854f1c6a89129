/*
 * Plots a running total of order-flow values for each bar, fed by a shared connection. The
 * connection's thread calls OnDataReceived, which adds the value chosen by Dte and ValueType to a
 * pending sum under _dataLock. Each OnBarUpdate drains that sum into the current bar's total and
 * writes it to the Impulsions plot. Two transparent plots mirror the total's size above and below
 * zero. The indicator registers with SharedConnectionManager at DataLoaded and unregisters at
 * Terminated.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	[Category("calvoria")]
	public class calvoriaOrderflow : Indicator
	{
		/// <summary>
		/// Guards _pendingHitsSum, which the connection's background thread writes and the
		/// bar-update thread reads.
		/// </summary>
		private readonly object _dataLock = new object();
		/// <summary>
		/// Starts at -1 so the first OnBarUpdate, on bar 0, counts as a new bar and resets the
		/// total.
		/// </summary>
		private int _lastBarIndex = -1;
		private double _pendingHitsSum;
		/// <summary>
		/// Total for the bar in _lastBarIndex; only OnBarUpdate touches it, so it needs no lock.
		/// </summary>
		private double _barHitsSum;

		[NinjaScriptProperty]
		[Display(Name = "API Key", GroupName = "General", Order = 1)]
		public string APIKey { get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Symbol", GroupName = "General", Order = 2)]
		public string ticker { get; set; }
		
		[NinjaScriptProperty]
		[Display(Name = "Value type", GroupName = "General", Order = 3)]
		public CalvoriaValueOrderFlow ValueType { get; set; }
		
		[NinjaScriptProperty]
		[Display(Name = "DTE", GroupName = "General", Order = 4)]
		public CalvoriaDteType Dte { get; set; }
		
		[Browsable(false)]
		[XmlIgnore]
		public Series<double> Impulsions
		{ get { return Values[0]; } }

		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description								= @"calvoria order flow live (DEX - GEX - Convexity)";
				Name									= "calvoriaOrderflow";
				Calculate								= Calculate.OnEachTick;
				IsOverlay								= false;
				DisplayInDataBox						= true;
				DrawOnPricePanel						= false;
				DrawHorizontalGridLines					= true;
				DrawVerticalGridLines					= true;
				PaintPriceMarkers						= true;
				ScaleJustification						= NinjaTrader.Gui.Chart.ScaleJustification.Right;
				IsSuspendedWhileInactive				= true;

				APIKey									= "Insert Key Here";
				ticker									= "ES_SPX";
				ValueType 								= CalvoriaValueOrderFlow.Dex;
				Dte										= CalvoriaDteType.DTE_0;

				AddPlot(new Stroke(Brushes.Magenta, 3), PlotStyle.Dot, "Impulsions");
				// These two plots are set to plus and minus the bar total, so a total of -4 gives
				// bounds 4 and -4 and the panel's range stays centred on zero.
				AddPlot(new Stroke(Brushes.Transparent, 1), PlotStyle.Hash, "UpperBound");
				AddPlot(new Stroke(Brushes.Transparent, 1), PlotStyle.Hash, "LowerBound");
			}
			else if (State == State.DataLoaded)
			{
				_lastBarIndex = -1;
				_barHitsSum = 0;

				lock (_dataLock)
					_pendingHitsSum = 0;

				SharedConnectionManager.Register(this);
			}
			else if (State == State.Realtime)
			{
				// Discards anything still pending when real-time processing begins.
				lock (_dataLock)
					_pendingHitsSum = 0;
			}
			else if (State == State.Terminated)
			{
				SharedConnectionManager.Unregister(this);
				
				lock (_dataLock)
					_pendingHitsSum = 0;
			}
		}

		internal void OnDataReceived(orderflow_proto.Orderflow data)
		{
			if (data == null)
				return;

			double selectedValue = GetOrderflowValue(data);

			lock (_dataLock)
			{
				// Values build up until the next OnBarUpdate, so messages of 3 and -1 between two
				// ticks leave 2 pending.
				_pendingHitsSum += selectedValue;
			}
		}
		
		private double GetOrderflowValue(orderflow_proto.Orderflow data)
		{
			// Any Dte other than DTE_0 reads the One* fields, and an unrecognised ValueType falls
			// back to convexity.
			if (Dte == CalvoriaDteType.DTE_0)
			{
				switch (ValueType)
				{
					case CalvoriaValueOrderFlow.Gex:
						return data.GexOrderflowValue;

					case CalvoriaValueOrderFlow.Dex:
						return data.DexOrderflowValue;

					case CalvoriaValueOrderFlow.Convexity:
					default:
						return data.ConvexityOrderflowValue;
				}
			}
			else
			{
				switch (ValueType)
				{
					case CalvoriaValueOrderFlow.Gex:
						return data.OneGexOrderflowValue;

					case CalvoriaValueOrderFlow.Dex:
						return data.OneDexOrderflowValue;

					case CalvoriaValueOrderFlow.Convexity:
					default:
						return data.OneConvexityOrderflowValue;
				}
			}
		}

		internal void UpdateStatus(string status)
		{
			if (string.IsNullOrWhiteSpace(status))
				return;

			// Only error statuses are printed; Substring(6) removes the six-character "Error:"
			// prefix that the manager adds.
			if (status.StartsWith("Error:", StringComparison.OrdinalIgnoreCase))
				Print("[calvoria ERROR] Order-flow " + status.Substring(6).Trim() + " (" + ticker + ")");
		}

		protected override void OnBarUpdate()
		{
			if (CurrentBar < 0)
				return;

			// A new bar restarts the total, so each bar shows only the flow received while it was
			// current.
			if (CurrentBar != _lastBarIndex)
			{
				_lastBarIndex = CurrentBar;
				_barHitsSum = 0;
			}

			double value;
			lock (_dataLock)
			{
				// Reading and clearing under one lock means a value that arrives during this
				// update is counted once, on the next tick.
				value = _pendingHitsSum;
				_pendingHitsSum = 0;
			}

			_barHitsSum += value;
			Values[0][0] = _barHitsSum;
			
			double absValue = Math.Abs(_barHitsSum);

			Values[1][0] = absValue;
			Values[2][0] = -absValue;
		}
	}
}
