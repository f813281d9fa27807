/*
 * Checks how a favorite flag turns into text and back. Write(true) reads back as an editable
 * favorite and Write(false) stores null. Blank text reads as an editable non-favorite, malformed
 * text as neither favorite nor editable, and a format other than 1 keeps its value but cannot be
 * edited.
 */
using ObjectManager.Outliner;
using Xunit;

namespace ObjectManager.Tests;

public class FavoriteCodecTests
{
    [Fact]
    public void WrittenValuesReadBackAndClearingStoresNothing()
    {
        FavoriteValue marked = FavoriteCodec.Read(FavoriteCodec.Write(true));
        Assert.True(marked.IsFavorite);
        Assert.True(marked.CanEdit);

        Assert.Null(FavoriteCodec.Write(false));
        foreach (string absent in new[] { null, "", "   " })
        {
            FavoriteValue value = FavoriteCodec.Read(absent);
            Assert.False(value.IsFavorite);
            Assert.True(value.CanEdit);
        }
    }

    [Theory]
    [InlineData("true")]
    [InlineData(":true")]
    [InlineData("1:")]
    [InlineData("1:yes")]
    public void MalformedTextIsANonFavoriteThatCannotBeEdited(string text)
    {
        FavoriteValue value = FavoriteCodec.Read(text);
        Assert.False(value.IsFavorite);
        Assert.False(value.CanEdit);
    }

    [Fact]
    public void OnlyFormatOneIsEditable()
    {
        FavoriteValue future = FavoriteCodec.Read("2:true");
        Assert.True(future.IsFavorite);
        Assert.False(future.CanEdit);

        // Format 1 still parses the capitalised "False", which clears the flag and stays editable.
        FavoriteValue cleared = FavoriteCodec.Read("1:False");
        Assert.False(cleared.IsFavorite);
        Assert.True(cleared.CanEdit);
    }
}
