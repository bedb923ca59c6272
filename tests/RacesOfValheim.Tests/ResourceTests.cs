/*
 * Checks that embedded images load through PieceLook.LoadTexture and AlfarChests.IconFrom with the
 * file extension dropped from the name, and that an unknown name gives null.
 */
using Xunit;

namespace RacesOfValheim.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void EmbeddedTexturesLoadThroughThePluginsOwnLoaders()
        {
            var normal = PieceLook.LoadTexture("SmithMail_n.png", true);
            Assert.NotNull(normal);
            Assert.Equal("SmithMail_n", normal.name);
            Assert.Equal(1, normal.width);

            Assert.NotNull(AlfarChests.IconFrom("AlfarNexus_icon.png"));
            Assert.Null(PieceLook.LoadTexture("NoSuchTexture.png"));
        }
    }
}
