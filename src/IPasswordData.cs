namespace Keysight.Ccl.Api.Lxi
{
    /// <summary>
    /// Password settings of the instrument's LXI web pages.
    /// </summary>
    public interface IPasswordData
    {
        bool PasswordCheckingEnabled { get; set; }

        string PasswordHash { get; }

        string PasswordSalt { get; }

        void SetPasswordHash(string passwordHash, string salt);

        void SetPassword(string password);
    }
}
