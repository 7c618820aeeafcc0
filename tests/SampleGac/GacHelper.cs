/*
 * Doubles an integer, and the sample plug-in component calls it.
 */
namespace SampleGac
{
    public static class GacHelper
    {
        public static int Twice(int value) { return 2 * value; }
    }
}
