/*
 * Checks that the allocator gives out Base.NNN names counted per base, skips names already taken
 * regardless of case, trims the base, and falls back to Object when the base is null or blank.
 */
using ObjectManager.Outliner;
using Xunit;

namespace ObjectManager.Tests;

public class GenericObjectNameAllocatorTests
{
    [Fact]
    public void NamesSkipUsedOnesIgnoringCaseAndCountPerBase()
    {
        var allocator = new GenericObjectNameAllocator(new[] { "circle.001", "CIRCLE.003" });

        Assert.Equal("Circle.002", allocator.Next("Circle"));
        // Same base after trimming and ignoring case: the counter resumes and skips 003.
        Assert.Equal("circle.004", allocator.Next(" circle "));
        Assert.Equal("Box.001", allocator.Next("Box"));
        Assert.Equal("Object.001", allocator.Next(null));
        Assert.Equal("Object.002", allocator.Next("  "));
    }
}
