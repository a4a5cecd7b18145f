// Sample test assembly written with csUnit, whose tests all pass or are skipped.
using csUnit;

namespace PassingSample
{
	[TestFixture]
	public class ArithmeticTests
	{
		[Test]
		public void Addition()
		{
			Assert.True(2 + 2 == 4, "2 + 2 should be 4");
		}

		[Test]
		public void Concatenation()
		{
			Assert.True("csu" + "nit" == "csunit", "the strings should join");
		}

		[Test]
		[Ignore("Division is not written yet")]
		public void Division()
		{
		}
	}
}
