// OneDrive for Business (every OneDriveTests job again, on a work account) and SharePoint (one root per document library of every site,
// an upload into a library, the search across libraries), against the same Graph stand-in.
using System;
using System.IO;
using System.Linq;
using Accounts;
using CloudSearch;
using Core;
using Folders;
using OneDriveServer;
using Xunit;
using static CydeTro.Tests.Jobs;

namespace CydeTro.Tests
{
    public class OneDriveBusinessTests : OneDriveTests
    {
        protected override string ProviderName => "OneDrive For Business";
        protected override string TokenPrefix => "OneDriveForBusinessV2";
        protected override GraphServer.User User => GraphStandIn.Bea;
        protected override string RootName => "Bea Business";
    }

    public class SharePointTests : GraphDiskTests
    {
        private static readonly GraphServer.Drive Documents = Server.AddLibrary("Team", "Documents"), Reports = Server.AddLibrary("Team", "Reports"),
            SalesDocuments = Server.AddLibrary("Sales", "Documents");

        protected override string ProviderName => "SharePoint";
        protected override string TokenPrefix => "OneDriveForBusinessV2";
        protected override GraphServer.User User => GraphStandIn.Bea;

        [Fact]
        public void EachLibraryOfEachSiteIsARoot()
        {
            CloudDrive2 provider = Provider();
            Assert.True(provider.Initialize());
            Assert.Equal(new[] { "Documents", "Reports", "Documents-Sales" }, provider.GetChildren().Select(f => f.Name));
            Assert.Equal(Documents.Total - Server.Used(Documents), provider.Available);
        }

        [Fact]
        public void UploadGoesIntoTheLibrary()
        {
            Folder root = service.GetFolder("root"); // the disk shows the first library
            string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.True((bool)service.CreateFolder(root, name));
            GraphServer.Item folder = Server.Find(Documents.Root, name);
            var time = new DateTime(2021, 2, 3, 4, 5, 6, DateTimeKind.Utc);
            string local = Local(Bytes(5000), time);
            Run(Upload(service.GetFolder("root/" + name), local));
            GraphServer.Item file = Server.Find(folder, Path.GetFileName(local));
            Assert.Equal(File.ReadAllBytes(local), file.Content);
            Assert.Equal(time, file.Modified);
        }

        [Fact]
        public void SearchLooksInEveryLibrary()
        {
            string word = "n" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Server.Add(Reports.Root, "a " + word + ".txt", Bytes(3));
            Server.Add(Server.Add(SalesDocuments.Root, "Q1"), word + " dir");
            Server.Add(Documents.Root, "other.txt", Bytes(3));
            CloudDrive2 provider = Provider();
            Assert.True(provider.Initialize());
            var search = new ResultsNotifier(word);
            System.Collections.Generic.List<StorageNode> found = null;
            search.ResultsReady += (s, e) => found = e.ResultItems();
            provider.Search(search);
            Assert.Equal(new[] { "a " + word + ".txt", word + " dir" }, found.Select(n => n.Name).OrderBy(n => n));
        }
    }
}
