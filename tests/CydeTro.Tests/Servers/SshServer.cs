using System;
using System.Diagnostics;
using System.IO;

namespace CydeTro.Tests.Servers
{
    // Debian's sshd on 127.0.0.1 with its own config, host key and port, for the test account that .ci/run creates;
    // it logs in by password and by the key written here. Started once for the test run, stopped at its end.
    public sealed class SshServer : IDisposable
    {
        public const string User = "cydetro";
        public const string Password = "cydetro-test-pass";
        public readonly int Port = Processes.FreePort();
        public readonly string Home = "/home/" + User;
        public readonly string KeyFile;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "cydetro-sshd-" + Guid.NewGuid().ToString("N"));
        private readonly Process process;

        public SshServer()
        {
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory("/run/sshd");
            Processes.Run("ssh-keygen", "-q -t ed25519 -N \"\" -f " + folder + "/host_key");
            KeyFile = folder + "/user_key";
            Processes.Run("ssh-keygen", "-q -t rsa -b 2048 -m PEM -N \"\" -f " + KeyFile);
            File.Copy(KeyFile + ".pub", folder + "/authorized_keys");
            File.WriteAllText(folder + "/sshd_config",
                "Port " + Port + "\nListenAddress 127.0.0.1\nHostKey " + folder + "/host_key\nPidFile " + folder + "/sshd.pid\n" +
                "PasswordAuthentication yes\nPubkeyAuthentication yes\nAuthorizedKeysFile " + folder + "/authorized_keys\n" +
                "StrictModes no\nUsePAM no\nSubsystem sftp internal-sftp\nAllowUsers " + User + "\n");
            process = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", "-D -e -f " + folder + "/sshd_config") { UseShellExecute = false, RedirectStandardError = true });
            process.ErrorDataReceived += (s, e) => { };
            process.BeginErrorReadLine();
            Processes.WaitForPort(Port);
        }

        // A fresh folder in the account's home, owned by the account; its path on the server is "/home/cydetro/<name>".
        public string NewFolder(string name)
        {
            string path = Path.Combine(Home, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(path);
            Processes.Run("chown", User + ":" + User + " " + path);
            return path;
        }

        public void Dispose()
        {
            try { process.Kill(); } catch { }
            try { Directory.Delete(folder, true); } catch { }
        }
    }
}
