// Stand-in for the maker's verification of a configuration's key file and of its bypass password.
// The key-file format and the password check are not in the sources, so this stand-in refuses
// every key file and every password: GetPasswordKeyFileAccessLevel gives SystemConfigAccess.None
// and IsBypassUserPassword gives false. No key file and no password passes it.
// Compiled into TorreNix.UpdaterModels (007), whose SystemConfigAccess it returns; LEAL.csproj leaves it out.
namespace TorreNix.UpdaterModels
{
    public class SystemConfigKey
    {
        private readonly string configFileName;
        private readonly string keyFileName;

        public SystemConfigKey(string configFileName, string keyFileName)
        {
            this.configFileName = configFileName;
            this.keyFileName = keyFileName;
        }

        public static bool IsBypassUserPassword(string password)
        {
            return false;
        }

        public SystemConfigAccess GetPasswordKeyFileAccessLevel(string configFileName, string password)
        {
            return SystemConfigAccess.None;
        }
    }
}
