/*
 * Plain data holder for a bar time, optional Call, Put and Zero values, and an IsLive flag.
 */
using System;
using System.Windows;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.NinjaScript.Indicators
{
    public class HistBarPointNT
    {
        public DateTime BarTime { get; set; }

        /// <summary>
        /// Nullable, so a missing value stays distinct from zero.
        /// </summary>
        public double? Call { get; set; }
        public double? Put  { get; set; }
        public double? Zero { get; set; }

        public bool IsLive { get; set; }
    }
}
