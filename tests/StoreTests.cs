/*
 * Checks that opening an oversized store zips it beside itself and removes the file only when no
 * cafe session is open. While a session is open, the file must stay untouched and a warning is
 * shown.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Resto.Front.Api.JoFotaraPlugin.Sql;
using Xunit;

namespace Tests
{
    public class StoreTests : TillTest
    {
        [Fact]
        public void OversizedStoreIsArchivedOnlyWhenAllCafeSessionsAreClosed()
        {
            var id = Guid.NewGuid();
            var folder = Path.Combine(Till.GetDataStorageDirectoryPath(), id.ToString());
            var store = Path.Combine(folder, "jofotara_001.sdf");
            Directory.CreateDirectory(folder);
            // Only the length is set, with no data written; the zip entry's length is later
            // compared with it.
            using (var file = File.Create(store))
                file.SetLength(104927601);

            try
            {
                Till.CafeSessionsOpen = true;
                JofotaraContext.CreateDB(id, true, out _);

                Assert.Contains("[warning] JoFatora: DB backup failed. Shift is open.", Shown);
                Assert.Equal(104927601, new FileInfo(store).Length);
                Assert.Empty(Directory.GetFiles(folder, "*.zip"));

                Till.CafeSessionsOpen = false;
                JofotaraContext.CreateDB(id, true, out _);

                Assert.Contains("[notification] JoFatora: DB backup completed", Shown);
                Assert.False(File.Exists(store));
                var zip = Assert.Single(Directory.GetFiles(folder, "jofotara_001.sdf.*.zip"));
                using (var archive = ZipFile.OpenRead(zip))
                    Assert.Equal(104927601, archive.Entries.Single(x => x.FullName == "jofotara_001.sdf").Length);
            }
            finally
            {
                Till.CafeSessionsOpen = false;
                // The folder is named by a new GUID and holds the file or its zip, so it is
                // removed here by hand.
                Directory.Delete(folder, true);
            }
        }
    }
}
