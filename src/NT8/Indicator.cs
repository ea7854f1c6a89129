/*
 * Empty base class that the indicators here derive from, tying them to IndicatorRenderBase.
 */
namespace NinjaTrader.NinjaScript.Indicators
{
    public class Indicator : NinjaTrader.Gui.NinjaScript.IndicatorRenderBase
    {
    }
}
