/*
 * Exercises the DB store against a throwaway folder under the temp path. Each test points DB.Root
 * at that folder, declares its tables and their key fields through GetConfig().EnsureTable, and
 * opens an AutoBox. It then inserts, updates, reads, counts and commits records through that box.
 * Reopening the same numbered database after Dispose checks that written values are read back, and
 * the test class's own Dispose removes the folder. All tests share the Db collection, so none runs
 * alongside another while DB.Root is being set.
 */
using System;
using System.IO;
using System.Linq;
using lanlaNix.LocalServer;
using Xunit;

namespace Mahjong.Tests.Db
{
    // DB.Root is process-wide, so every database test runs in this one collection.
    [CollectionDefinition("Db", DisableParallelization = true)]
    public class DbCollection
    {
    }

    /// <summary>
    /// Record for the LEVELS table, keyed by id. Stars throws when read, so a test only passes if
    /// storing and loading this record never read that property.
    /// </summary>
    public class Level
    {
        public int id;
        public int s;
        public int t;
        public bool r;
        public int Stars => throw new InvalidOperationException("getter must not be read");
    }

    /// <summary>
    /// Record for the GAME table, keyed by id; restoreLevel holds the long string one test uses to
    /// outgrow the record's first size.
    /// </summary>
    public class GameStore
    {
        public int id;
        public bool music;
        public int hint;
        public string restoreLevel;
    }

    /// <summary>
    /// Record keyed by a long field, so its Get calls pass the key as 1L.
    /// </summary>
    public class TestObject
    {
        public long ID;
        public string Name;
    }

    [Collection("Db")]
    public class DbTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder and
        /// database files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "lanlaNix-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Recursive, so the .box files and any side files the store wrote go with the folder.
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Root has to be set before the DB is built and both tables declared before Open; database
        /// number 1 is used, so its main file lands in root as db1.box.
        /// </summary>
        private DB Open(out DB.AutoBox box)
        {
            // Calling Open again after Dispose re-runs the same declarations, which is what the
            // reopen check in RoundTripLikeDBData relies on.
            DB.Root(root);
            var db = new DB(1, "");
            db.GetConfig().EnsureTable<Level>("LEVELS", "id");
            db.GetConfig().EnsureTable<GameStore>("GAME", "id");
            box = db.Open();
            return db;
        }

        [Fact]
        public void RoundTripLikeDBData()
        {
            DB.AutoBox box;
            var db = Open(out box);
            // A key that was never inserted reads as null rather than throwing.
            Assert.Null(box.Get("GAME", 0));
            Assert.True(box.Insert("GAME", new GameStore { id = 0, music = true }));
            Assert.NotNull(box.Get("GAME", 0));
            var store = box.Get<GameStore>("GAME", 0);
            Assert.True(store.music);

            store.hint = 3;
            Assert.True(box.Update("GAME", store));
            // Longer than the reserved space, so the record moves.
            store.restoreLevel = "{\"tiles\":[" + string.Join(",", Enumerable.Range(0, 80)) + "]}";
            // This overload names the key explicitly; the one above takes the key from the
            // record's id field.
            Assert.True(box.Update("GAME", 0, store));

            Assert.Equal(0, box.SelectCount("from LEVELS"));
            for (int i = 0; i < 5; i++)
            {
                // Ids 100 to 104 get s = 0, 1, 2, 3, 0 and t = 0, 30, 60, 90, 120.
                Assert.True(box.Insert("LEVELS", new Level { id = 100 + i, s = i % 4, t = 30 * i }));
            }
            // Replaces record 102 whole, so it now has s = 3, t = 99, r = true.
            Assert.True(box.Update("LEVELS", new Level { id = 102, s = 3, t = 99, r = true }));
            // The ids come back in ascending key order.
            Assert.Equal(new[] { 100, 101, 102, 103, 104 }, box.Select<Level>("from LEVELS").Select(l => l.id));
            Assert.Equal(2, box.SelectCount("from LEVELS where s==?", 3));
            // s>=1 & t<100 matches 101 (1,30), 102 (3,99) and 103 (3,90); 100 and 104 fail on s =
            // 0, but id==100 adds 100, giving 4.
            Assert.Equal(4, box.SelectCount("from LEVELS where (s>=? & t<?) | id==?", 1, 100, 100));
            // Closes the database so the second Open below reads what was written rather than
            // sharing the open instance.
            db.Dispose();

            // Same number and same declarations as before, so the same files are opened again.
            var again = Open(out box);
            // The stored layout equals the declared one, so no rebuild side file is made.
            Assert.False(File.Exists(Path.Combine(root, "db1.box.frag")));
            var read = box.Get<GameStore>("GAME", 0);
            Assert.Equal(3, read.hint);
            Assert.Equal(store.restoreLevel, read.restoreLevel);
            var level = box.Get<Level>("LEVELS", 102);
            Assert.Equal(99, level.t);
            Assert.True(level.r);
            Assert.Equal(5, box.Select<Level>("from LEVELS").Count);
            again.Dispose();
        }

        [Fact]
        public void FailedWritesReturnFalse()
        {
            DB.AutoBox box;
            var db = Open(out box);
            // Reading a missing key through the typed Get also yields null.
            Assert.Null(box.Get<Level>("LEVELS", 7));
            Assert.True(box.Insert("LEVELS", new Level { id = 7, s = 1 }));
            // A second insert with an existing key returns false and, as the assert on s below
            // shows, leaves the first record unchanged.
            Assert.False(box.Insert("LEVELS", new Level { id = 7, s = 2 }));
            // Updates of keys that do not exist return false through both overloads and add no
            // record, which the count of 1 confirms.
            Assert.False(box.Update("LEVELS", new Level { id = 8 }));
            Assert.False(box.Update("LEVELS", 9, new Level { id = 9 }));
            Assert.Equal(1, box.Get<Level>("LEVELS", 7).s);
            Assert.Equal(1, box.SelectCount("from LEVELS"));
            db.Dispose();
        }

        [Fact]
        public void ConcurrentUpdateConflicts()
        {
            DB.AutoBox box;
            var db = Open(out box);
            box.Insert("LEVELS", new Level { id = 1 });
            // Both cubes are opened from the same box before either commits, so each works on the
            // state where record 1 has s = 0.
            using (var first = box.Cube())
            using (var second = box.Cube())
            {
                // Each cube accepts its own change to record 1 before any commit.
                Assert.True(first["LEVELS"].Update(new Level { id = 1, s = 1 }).Has());
                Assert.True(second["LEVELS"].Update(new Level { id = 1, s = 2 }).Has());
                // The first commit wins; the second touched the same record after it changed, so
                // it reports Conflict and its s = 2 is dropped.
                Assert.Equal(CommitResult.OK, first.Commit());
                Assert.Equal(CommitResult.Conflict, second.Commit());
            }
            Assert.Equal(1, box.Get<Level>("LEVELS", 1).s);
            db.Dispose();
        }

        [Fact]
        public void LongKeyAndMissingFieldLikeLanlaNixTest()
        {
            DB.Root(root);
            // A second database, number 2, built with the one-argument constructor, in the same
            // root folder.
            var db = new DB(2);
            db.GetConfig().EnsureTable<TestObject>("DB_TEST", "ID");
            var box = db.Open();
            using (IBox cube = box.Cube())
            {
                // TestObject declares no objectname field, yet the count comes back 0 and the
                // read-only cube still commits OK.
                Assert.Equal(0, cube.SelectCount("from DB_TEST where objectname==?", 1));
                Assert.Equal(CommitResult.OK, cube.Commit());
            }
            Assert.True(box.Insert("DB_TEST", new TestObject { ID = 1, Name = "Andy" }));
            // The value changed below is written back through the key-taking Update and read again
            // to confirm it stuck.
            var obj = box.Get<TestObject>("DB_TEST", 1L);
            obj.Name = "Kelly";
            Assert.True(box.Update("DB_TEST", obj));
            Assert.Equal("Kelly", box.Get<TestObject>("DB_TEST", 1L).Name);
            Assert.Equal(0, box.SelectCount("from DB_TEST where objectname==?", 1));
            db.Dispose();

            // The main file is named from the database number, here db2.box, and DeleteDBFiles
            // removes it by that number.
            Assert.True(File.Exists(Path.Combine(root, "db2.box")));
            BoxSystem.DBDebug.DeleteDBFiles(new long[] { 2 });
            Assert.False(File.Exists(Path.Combine(root, "db2.box")));
        }
    }
}
