using Xunit;

namespace Snowboarder.Tests
{
    [Collection("Game")]
    public class FrontEndTests
    {
        readonly GameFixture game;

        public FrontEndTests(GameFixture fixture) { game = fixture; }

        [Fact]
        public void OkSkipsTheSplashToTheMainMenu()
        {
            // The splash runs 5 s unless OK pushes its timer past the end.
            Assert.InRange(game.SplashTimerBeforeOk, 0f, 5f);
            Assert.True(game.SplashTimerAfterOk >= 10f);
            Assert.True(game.AtMainMenu());
        }
    }
}
