/*
 * Looks up a user's id by name in the Users table and keeps it in IdUser.
 */
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class Users
    {
        public string IdUser { get; set; }

        public void LoadUser(string name)
        {
            IdUser = DataBase.Scalar("SELECT idUsers FROM Users WHERE name = @name", "@name", name).ToString();
        }
    }
}
