/*
 * Holds an empty static Start method; calling it does nothing.
 */
namespace PCL
{
    public class ModDevelop
    {
        public static void Start()
        {
        }

    }
}
