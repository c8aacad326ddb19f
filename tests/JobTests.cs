using System.IO;
using Xunit;

namespace MonsterParasite.Tests
{
    public class JobTests : ModTest
    {
        [Fact]
        public void Load()
        {
            Assert.Contains("Monster Parasite v1.9.0 initialized!", Log);
        }
    }
}
