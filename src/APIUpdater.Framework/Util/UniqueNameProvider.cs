/*
 * Makes distinct names from a name and a source position by appending a running count, shared by
 * callers through Instance.
 */
namespace APIUpdater.Framework.Util
{
    public class UniqueNameProvider
    {
        public static readonly UniqueNameProvider Instance = new UniqueNameProvider();

        private int count;

        public string MakeName(string name, int line, int column)
        {
            // MakeName("go", 3, 5) gives "go_3_5_0", and the next call with the same arguments
            // gives "go_3_5_1".
            return string.Format("{0}_{1}_{2}_{3}", name, line, column, count++);
        }
    }
}
