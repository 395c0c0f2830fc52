/*
 * Exposes password settings kept by the LxiDataManager singleton, passing each read and write
 * straight through to it; SetPasswordHash stores a hash and salt pair, while SetPassword hands the
 * plain password to the manager.
 */
namespace Keysight.Ccl.Api.Lxi
{
    public class PasswordData : IPasswordData
    {
        private readonly LxiDataManager _lxiDataMgr;

        internal PasswordData()
        {
            // Captured once, so every member works on this same manager instance.
            _lxiDataMgr = LxiDataManager.Instance;
        }

        public bool PasswordCheckingEnabled
        {
            get { return _lxiDataMgr.PasswordCheckingEnabled; }
            set { _lxiDataMgr.PasswordCheckingEnabled = value; }
        }

        public string PasswordHash
        {
            get { return _lxiDataMgr.PasswordHash; }
        }

        public string PasswordSalt
        {
            get { return _lxiDataMgr.PasswordSalt; }
        }

        public void SetPasswordHash(string passwordHash, string salt)
        {
            _lxiDataMgr.PasswordHash = passwordHash;
            _lxiDataMgr.PasswordSalt = salt;
        }

        public void SetPassword(string password)
        {
            _lxiDataMgr.SetPassword(password);
        }
    }
}
