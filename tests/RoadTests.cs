using CyriBex.Travel;
using Xunit;

public class RoadTests
{
    [Fact]
    public void BonusOnlyOnPavedGroundAndClamped()
    {
        Assert.Equal(0.15f, RoadRules.Bonus(true, true, 0.5f, 15f), 5);
        Assert.Equal(0f, RoadRules.Bonus(false, true, 1f, 15f));
        Assert.Equal(0f, RoadRules.Bonus(true, false, 1f, 15f));
        Assert.Equal(0f, RoadRules.Bonus(true, true, 0.49f, 15f));
        Assert.Equal(0.2f, RoadRules.Bonus(true, true, 1f, 80f), 5);
        Assert.Equal(0f, RoadRules.Bonus(true, true, 1f, float.NaN));
        Assert.Equal(0f, RoadRules.Bonus(true, true, 1f, float.PositiveInfinity));
        Assert.Equal(0f, RoadRules.Bonus(true, true, 1f, -5f));
    }
}
