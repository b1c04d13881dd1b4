using ValdeVo.Models;
using Xunit;
namespace ValdeVo.Tests;
public class SmokeTests
{
    [Fact]
    public void Parses() => Assert.Equal("단원", ShapeRole.Chapter.ToAbbr());
}
