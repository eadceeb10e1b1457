namespace Quavefen.Models
{
    /// <summary>
    /// The signed-in user as the login reply describes it; ID is kept in Preferences as "userID".
    /// </summary>
    public class UserInfo
    {
        public string ID { get; set; }
    }
}
