namespace RememberPassword
{
    /// <summary>
    /// Where server passwords are kept, one for each server.
    /// </summary>
    internal interface IPasswordStore
    {
        /// <summary>
        /// True when the password is kept unencrypted, so the user is warned on saving.
        /// </summary>
        bool IsPlaintext { get; }

        /// <summary>
        /// The saved password of server, or null when there is none.
        /// </summary>
        string Read(string server);

        void Save(string server, string password);

        bool Forget(string server);
    }
}
