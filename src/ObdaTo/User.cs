/*
 * Keeps the signed-in user's name, token and token expiry in step with the per-user application
 * settings: Load reads the three stored values, and Save writes them back and persists them.
 */
namespace ObdaTo
{
    using System;

    /// <summary>
    /// The signed-in user, kept in the user's settings.
    /// </summary>
    internal class User
    {
        public string UserName { get; set; }

        public string Token { get; set; }

        public DateTime ExpiredDateTime { get; set; }

        public void Load()
        {
            this.UserName = Properties.Settings.Default.userName;
            this.Token = Properties.Settings.Default.key;
            this.ExpiredDateTime = Properties.Settings.Default.expired;
        }

        public void Save()
        {
            Properties.Settings.Default.userName = this.UserName;
            Properties.Settings.Default.key = this.Token;
            Properties.Settings.Default.expired = this.ExpiredDateTime;
            // Without this call the new values last only for the running session.
            Properties.Settings.Default.Save();
        }
    }
}
