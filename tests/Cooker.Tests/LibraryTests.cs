using Rice;
using Xunit;

namespace Cooker.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void DatetimeReadsItsParts()
        {
            var r = Script.Run("int", "datetime d = new datetime(2020, 1, 2, 3, 4, 5);\nreturn d.Year * 100 + d.Month * 10 + d.Day;");
            Assert.Equal(202012, (int)(Rint)r);
        }
    }
}
