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
            object splash = game.Get<object>("splashScene");
            game.Frames(30);
            game.Press("A");
            // The splash runs 5 s unless OK pushes its timer past the end.
            Assert.True(GameFixture.Get<float>(splash, "_TotalElapsed") >= 10f);
            Assert.True(game.StepUntil(() => game.Get<bool>("onLogoScreen")));
        }
    }
}
