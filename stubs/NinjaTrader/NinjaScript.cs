// Stand-in for the NinjaTrader 8 and WPF types that the sources under src/ use: not NinjaTrader's code.
using System;
using System.Collections.Generic;
using NinjaTrader.Gui.NinjaScript;

namespace NinjaTrader.NinjaScript
{
	/// <summary>
	/// NinjaTrader also has Configure, Historical and Transition states, which this stub lacks.
	/// </summary>
	public enum State { SetDefaults, DataLoaded, Realtime, Terminated }

	public enum Calculate { OnEachTick }

	[AttributeUsage(AttributeTargets.Property)]
	public sealed class NinjaScriptPropertyAttribute : Attribute
	{
	}

	// A value for each bar of the owner's chart, read and written by bars ago from its current bar.
	public class Series<T>
	{
		private readonly IndicatorRenderBase owner;
		private readonly Dictionary<int, T> values = new Dictionary<int, T>();

		internal Series(IndicatorRenderBase owner)
		{
			this.owner = owner;
		}

		public T this[int barsAgo]
		{
			get
			{
				T value;
				return values.TryGetValue(owner.CurrentBar - barsAgo, out value) ? value : default(T);
			}
			set { values[owner.CurrentBar - barsAgo] = value; }
		}
	}
}

namespace NinjaTrader.Gui
{
	public enum PlotStyle { Dot, Hash }

	// A plot's brush and width: nothing is drawn here.
	public class Stroke
	{
		public Stroke(System.Windows.Media.Brush brush, float width)
		{
		}
	}
}

namespace NinjaTrader.Gui.Chart
{
	public enum ScaleJustification { Right }
}

// Namespaces that the sources import and use nothing from.
namespace NinjaTrader.Cbi { internal static class Namespace { } }
namespace NinjaTrader.Data { internal static class Namespace { } }
namespace NinjaTrader.Gui.Tools { internal static class Namespace { } }

namespace System.Windows.Media
{
	// WPF's brush: nothing is drawn here.
	public class Brush
	{
	}

	public static class Brushes
	{
		public static readonly Brush Magenta = new Brush();
		public static readonly Brush Transparent = new Brush();
	}
}
