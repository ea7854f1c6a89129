/*
 * Supplies a property grid drop-down of nine greek choices, from gex to vanna at 0 and 1 DTE, for
 * a string property.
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
    internal class GreekType : TypeConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)  { return true; }
        /// <summary>
        /// False lets the user type a value outside the list, so code reading the property may see
        /// any string.
        /// </summary>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)  { return false; }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {   
            return new StandardValuesCollection(new string[] { "gex", "delta 0dte", "gamma 0dte", "charm 0dte", "vanna 0dte", "delta 1dte", "gamma 1dte", "charm 1dte", "vanna 1dte"  });
        }
    }
}
