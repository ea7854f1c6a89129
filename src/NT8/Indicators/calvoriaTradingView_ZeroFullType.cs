/*
 * Offers "zero", "full" and "one" as drop-down suggestions for a string property in the property
 * grid.
 */
using System.ComponentModel;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.NinjaScript.Indicators
{
    internal class ZeroFullType : TypeConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)  { return true; }
        /// <summary>
        /// Non-exclusive, so a typed value outside the three suggestions is still accepted.
        /// </summary>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)  { return false; }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection(new string[] { "zero", "full", "one"  });
        }
    }
}
