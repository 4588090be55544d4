using FenraVio.Core;
using Xunit;

namespace FenraVio.Tests;

public class DescribeTests
{
    // Describe through the stand-in: the test runs from stubs/product/.tests, so Paths finds stubs/product as the root.
    [Fact]
    public async Task Describe_loads_the_catalogue_with_every_known_field_kind()
    {
        Assert.Equal("", Door.Trouble);
        var (described, error) = await Door.Describe();
        Assert.Equal("", error);
        var pages = described!.Layout.Sections.SelectMany(section => section.Pages).ToList();
        Assert.NotEmpty(pages);
        Assert.NotEmpty(pages.SelectMany(page => page.Cards));
        var kinds = described.Operations().SelectMany(node => node.Fields).Select(field => field.Kind).ToHashSet();
        Assert.Empty(FieldKinds.Known.Except(kinds));
    }
}
