/*
 * Holds a shared limit of 128 parameters per profile.
 */
namespace NODE.Core.Entities
{
    public static class MagicNumbers
    {
        public const int MAXIMUM_NUMBER_OF_PARAMETERS_IN_PROFILE = 128;
    }
}
