// Sample test assembly written with csUnit, with a passing, a failing and an erroring test.
using csUnit;

namespace FailingSample
{
	[TestFixture]
	public class ParsingTests
	{
		[Test]
		public void ParsesDigits()
		{
			Assert.True(int.Parse("42") == 42, "\"42\" should parse to 42");
		}

		[Test]
		public void ParsesNegative()
		{
			Assert.True(int.Parse("-7") == 7, "\"-7\" should parse to 7");
		}

		[Test]
		public void ParsesWords()
		{
			Assert.True(int.Parse("forty-two") == 42, "\"forty-two\" should parse to 42");
		}
	}
}
