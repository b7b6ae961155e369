using System;
using System.Collections.Generic;
using System.IO;
using AppSettings;
using Configuration2;
using Results2;
using Xunit;

namespace CydeTro.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void SettingsFileKeepsValueAcrossSaveAndReopenAndRaisesSettingChanged()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cydetro-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var settings = new AppPaths(dir, "cydetro.xml");
            var changed = new List<string>();
            settings.SettingChanged += (s, e) => changed.Add(e.Key + "=" + e.GetValue());
            settings.DefaultValueRequested += (s, e) => { if (e.Key == "Retries") e.Value = 30; };

            Assert.Equal(30, settings.GetInt("Retries"));
            settings.SetValue("ConcurrentDownloads", 3);
            settings.SetValue("ConcurrentDownloads", 3);
            settings.Save();

            Assert.Equal(new[] { "ConcurrentDownloads=3" }, changed);
            Assert.Equal(3, new AppPaths(dir, "cydetro.xml").GetInt("ConcurrentDownloads"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void LocalizerFormatsAKeyFromTheStringsFile()
        {
            Assert.Equal("The copied file will be renamed to \"a.txt\"", Localizer.GetInstance().Format("COPYRENAMETO", "a.txt"));
            Assert.Equal("NO_SUCH_KEY", Localizer.GetInstance()["NO_SUCH_KEY"]);
        }

        [Fact]
        public void ResultConvertsToAndFromBool()
        {
            Result ok = true;
            Result failed = false;
            Assert.True(ok);
            Assert.False(failed);
            Assert.IsType<SuccessResults.SuccessResult>(ok);
            Assert.IsType<Errors.FailureResult>(failed);
        }
    }
}
