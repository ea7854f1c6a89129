/*
 * Option enums for the indicators' settings, each with explicit values from zero, so a stored
 * number keeps its meaning whatever the order of the members.
 */
namespace NinjaTrader.NinjaScript.Indicators
{
    public enum CalvoriaAlignAxisProfile
    {
        Left = 0,
        Right = 1,
        Manual = 2
    }

    public enum CalvoriaClassicGexSource
    {
        Volume = 0,
        OI = 1
    }

    public enum CalvoriaDirectionProfile
    {
        Left = 0,
        Right = 1,
        Both = 2
    }

    public enum CalvoriaPanelCorner
    {
        TopLeft = 0,
        TopRight = 1,
        BottomLeft = 2,
        BottomRight = 3
    }

    public enum CalvoriaSubscriptionType
    {
        Classic = 0,
        State = 1
    }
}
