/*
 * The class introduction (the guide that blocks world input until the class list is opened) is
 * needed from level 2 while the list was never opened and no class is chosen.
 */
using Obvera.Dedicated;
using Xunit;

namespace Obvera.Tests
{
    public class HeroProgressTests
    {
        [Theory]
        [InlineData(1, false, "", false)]
        [InlineData(2, false, "", true)]
        [InlineData(9, false, null, true)]
        [InlineData(2, true, "", false)]
        [InlineData(2, false, "mage", false)]
        public void ClassIntroductionIsNeededFromLevelTwoUntilTheListIsOpenedOrAClassChosen(int level, bool opened, string classId, bool needed)
        {
            Assert.Equal(needed, new HeroProgress { classListOpened = opened, classId = classId }.NeedsClassIntroduction(level));
        }
    }
}
