using System;
using System.IO;

namespace CydeTro.Tests.Servers
{
    // Debian's apache2 with mod_dav on 127.0.0.1 with its own config, a temp DAV folder and Basic auth.
    // Started once for the test run, stopped at its end.
    public sealed class DavServer : IDisposable
    {
        public const string User = "davuser";
        public const string Password = "dav-test-pass";
        public readonly int Port = Processes.FreePort();
        public readonly string Root;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "cydetro-dav-" + Guid.NewGuid().ToString("N"));

        public string Url => "http://127.0.0.1:" + Port + "/dav/";

        public DavServer()
        {
            Root = Path.Combine(folder, "files");
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(folder + "/lock");
            Processes.Run("htpasswd", "-bc " + folder + "/htpasswd " + User + " " + Password);
            Processes.Run("chown", "-R www-data:www-data " + folder);
            string modules = "/usr/lib/apache2/modules/";
            File.WriteAllText(folder + "/httpd.conf",
                "ServerRoot " + folder + "\nListen 127.0.0.1:" + Port + "\nServerName 127.0.0.1\nPidFile " + folder + "/httpd.pid\n" +
                "ErrorLog " + folder + "/error.log\nUser www-data\nGroup www-data\n" +
                "LoadModule mpm_prefork_module " + modules + "mod_mpm_prefork.so\n" +
                "LoadModule authz_core_module " + modules + "mod_authz_core.so\n" +
                "LoadModule authz_user_module " + modules + "mod_authz_user.so\n" +
                "LoadModule authn_core_module " + modules + "mod_authn_core.so\n" +
                "LoadModule authn_file_module " + modules + "mod_authn_file.so\n" +
                "LoadModule auth_basic_module " + modules + "mod_auth_basic.so\n" +
                "LoadModule alias_module " + modules + "mod_alias.so\n" +
                "LoadModule dav_module " + modules + "mod_dav.so\n" +
                "LoadModule dav_fs_module " + modules + "mod_dav_fs.so\n" +
                "DavLockDB " + folder + "/lock/DavLock\n" +
                "Alias /dav " + Root + "\n" +
                "<Directory " + Root + ">\n  Dav On\n  AuthType Basic\n  AuthName dav\n  AuthUserFile " + folder + "/htpasswd\n  Require valid-user\n</Directory>\n");
            Processes.Run("/usr/sbin/apache2", "-f " + folder + "/httpd.conf -k start");
            Processes.WaitForPort(Port);
        }

        public void Dispose()
        {
            try { Processes.Run("/usr/sbin/apache2", "-f " + folder + "/httpd.conf -k stop"); } catch { }
            try { Directory.Delete(folder, true); } catch { }
        }
    }
}
