/*
 * Holds a user's session token with its expiry as a string, user info, a separate customer token,
 * and a status code and message.
 */
using Newtonsoft.Json;

namespace Quavefen.Models
{
    public class UserModel
    {
        public string Token { get; set; }

        public string ExpiresAt { get; set; }

        public UserInfo UserInfo { get; set; }

        public string MagentoCustomerToken { get; set; }

        public int Code { get; set; }

        public string Message { get; set; }
    }
}
