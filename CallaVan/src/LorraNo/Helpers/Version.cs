/*
 * Holds the build number as a compile-time constant, which is copied into every assembly that
 * references it.
 */
namespace LorraNo.Helpers
{
    public class Version
    {
        public const int buildNumber = 100;
    }
}
