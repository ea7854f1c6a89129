/*
 * Checks the two converters behind the drop-down settings: each offers standard values, allows
 * other entries, and lists its values in this order.
 */
using System.Linq;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;

namespace Calvoria.Tests
{
	public class ConverterTests
	{
		[Fact]
		public void Converters_offer_their_drop_down_values_and_allow_others()
		{
			var greek = new GreekType();
			var zeroFull = new ZeroFullType();

			Assert.True(greek.GetStandardValuesSupported(null) && !greek.GetStandardValuesExclusive(null));
			Assert.True(zeroFull.GetStandardValuesSupported(null) && !zeroFull.GetStandardValuesExclusive(null));
			Assert.Equal(new[] { "gex", "delta 0dte", "gamma 0dte", "charm 0dte", "vanna 0dte", "delta 1dte", "gamma 1dte", "charm 1dte", "vanna 1dte" },
				greek.GetStandardValues(null).Cast<string>());
			Assert.Equal(new[] { "zero", "full", "one" }, zeroFull.GetStandardValues(null).Cast<string>());
		}
	}
}
