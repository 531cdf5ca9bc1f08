using UnityEngine;
using Xunit;

namespace Tests
{
    public class SmokeTests : SceneTest
    {
        [Fact]
        public void GameStarts()
        {
            GameScript game = StartGame();
            Assert.Equal(Scenes_LineCount(), game.Levels.Count);
            Assert.Equal("Level 1", TextAt("Canvas/TopBanner/LevelText"));
        }

        static int Scenes_LineCount() => Example.Scenes.LineCount;
    }
}
