using Xunit;

// Room dimensions as the room labels show and read them (MetricDimension).
public class MeasurementTests
{
    [Fact]
    public void MetricDimensionParsesWhatItWrites()
    {
        var d = MetricDimension.Parse("3.50m x 2.25m");
        Assert.Equal(3.5f, d.width);
        Assert.Equal(2.25f, d.height);
        Assert.Equal("3.50m x 2.25m", d.GetStringEquivalent());
        // Writing then parsing gives back an equal dimension.
        Assert.True(d.Equals(MetricDimension.Parse(d.GetStringEquivalent())));
        // A single value parses as the width, with a height of 0.
        Assert.Equal(0f, MetricDimension.Parse("4m").height);
    }
}
