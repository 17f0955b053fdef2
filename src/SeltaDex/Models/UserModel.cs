/*
 * Holds a user name and whether that user is authorized.
 */
namespace SeltaDex.Models
{
    public class UserModel
    {
        public string UserName { get; set; }

        public bool IsAuthorized { get; set; }
    }
}
