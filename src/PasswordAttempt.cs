/*
 * Tracks one password prompt: an empty first submission sends the saved password, and afterwards
 * tells which typed password to save or which saved one was refused.
 */
namespace RememberPassword
{
    internal sealed class PasswordAttempt
    {
        private readonly string savedPassword;
        private bool submittedSavedPassword;

        internal PasswordAttempt(string savedPassword)
        {
            this.savedPassword = savedPassword;
        }

        internal bool HasSavedPassword => !string.IsNullOrEmpty(savedPassword);
        internal string PasswordToSave { get; private set; }

        internal string Submit(string password, bool remember)
        {
            // The saved password is sent at most once; a later empty submission passes through
            // unchanged.
            if (HasSavedPassword && !submittedSavedPassword && string.IsNullOrEmpty(password))
            {
                submittedSavedPassword = true;
                // Clearing this keeps an earlier typed password from being saved once the saved
                // one is used.
                PasswordToSave = null;
                return savedPassword;
            }

            // Only the password sent last may be saved, and only when it is to be remembered.
            if (!string.IsNullOrEmpty(password))
                PasswordToSave = remember ? password : null;
            return password;
        }

        internal string RejectedPassword(bool incorrectPassword)
        {
            // Only a saved password that was actually sent and refused as incorrect is returned.
            return incorrectPassword && submittedSavedPassword ? savedPassword : null;
        }
    }
}
