/*
 * Holds one static parameterless method, TestMethod, whose body is empty.
 */
namespace Cinema
{
    public static class Test
    {
        public static void TestMethod()
        {
        }

    }
}
