namespace NODE.Infrastructure.Helpers
{
    public static class GuidHelper
    {
        /// <summary>
        /// The owner of profiles no user made (the generated defaults): Guid.Empty.
        /// </summary>
        public static Guid DefaultGuid()
        {
            return Guid.Empty;
        }
    }
}
