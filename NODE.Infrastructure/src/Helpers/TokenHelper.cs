using NODE.Core.Models;

namespace NODE.Infrastructure.Helpers
{
    public static class TokenHelper
    {
        /// <summary>
        /// True once the stored access-token expiry (UTC) has been reached.
        /// </summary>
        public static bool AccessTokenExpired(Token token)
        {
            return token.AccessTokenExpiration <= DateTime.UtcNow;
        }
    }
}
