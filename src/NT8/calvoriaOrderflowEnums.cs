/*
 * Selects the DTE and value kind that calvoriaOrderflow reads from each message.
 */
namespace NinjaTrader.NinjaScript
{
    public enum CalvoriaDteType { DTE_0, DTE_1 }
    public enum CalvoriaValueOrderFlow { Gex, Dex, Convexity }
}
