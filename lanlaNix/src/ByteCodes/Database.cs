/*
 * Opens or creates one database over a configuration and owns its storage, header, auto-increment
 * and table systems. On first launch the constructor writes a new header with fresh increment and
 * table roots; otherwise it loads them from the stored header, and it releases the store if either
 * step fails. Cube then opens sessions on the store for reading and writing, and Close releases
 * everything once.
 */
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.Replication;
using System;

namespace lanlaNix.ByteCodes
{
    internal sealed class Database : IDisposable
    {
        private string name;
        private DatabaseConfig config;
        private TableSystem tables;
        private HeaderSystem headers;
        private IncrementSystem increments;
        private StorageArea storageArea;
        /// <summary>
        /// True for a positive ID; only host sessions may write, and only a host asserts the result
        /// of the first-launch commit.
        /// </summary>
        internal readonly bool isHost;
        private readonly long dbid;
        internal IBoxRecycler LiveRecycler;
        /// <summary>
        /// Value returned when the increment system is loaded from storage; it is not set on first
        /// launch.
        /// </summary>
        internal long REV;
        private volatile bool Closed;

        /// <summary>
        /// An ID of zero is rejected, and the sign of any other ID decides whether the database is
        /// a host.
        /// </summary>
        public Database(long dbid, string name, DatabaseConfig config, IBoxRecycler recycler)
        {
            if (dbid == 0)
            {
                ExceptionHelper.Throw(null, null);
            }
            this.dbid = dbid;
            isHost = dbid > 0;
            this.LiveRecycler = recycler;
            this.name = name;
            this.config = config;
            var startup = StartupConfiguration.Load(config, name, recycler);
            bool isFirstLaunch = startup.IsFirstLaunch;
            headers = new HeaderSystem();
            increments = new IncrementSystem();
            tables = new TableSystem();
            storageArea = new StorageArea(startup, this);
            try
            {
                if (isFirstLaunch)
                {
                    CreateFirst();
                    return;
                }
                using (var session = storageArea.Begin(Socket.Create(Guid.NewGuid(), dbid, 0, null)))
                {
                    // The header is read first because it holds the roots from which the increment
                    // and table systems are loaded.
                    HeaderSystem.Header header = headers.Load(session);
                    REV = increments.Load(session, header.IncrementRoot);
                    tables.Load(session, header.TableRoot);
                }
            }
            catch
            {
                // No object is returned to dispose, so the opened store is released here.
                storageArea = DisposeTool.Dispose(storageArea);
                throw;
            }
        }

        /// <summary>
        /// Resets increments and tables in memory, then writes the header and their new roots in
        /// one session. The area is flagged as a metadata change, and all of these are committed
        /// together.
        /// </summary>
        private void CreateFirst()
        {
            increments.Reset();
            tables.Init();
            using (var session = storageArea.Begin(Socket.Create(Guid.NewGuid(), dbid, 0, null)))
            {
                HeaderSystem.Header header = headers.Create(session, config.GetDatabaseCreater());
                header.IncrementRoot = increments.Create(session);
                header.TableRoot = tables.Create(session);
                header.Reserved = Locator.Empty;
                CubeArea area = session.CreateArea();
                area.MetadataChanged = true;
                EResultCode result = session.Commit(area, null, null);
                if (isHost)
                {
                    CommitReply.Get(result).Assert("");
                }
            }
        }

        /// <summary>
        /// The Closed flag makes a second Close do nothing; the tables and increments are simply
        /// dropped, not disposed.
        /// </summary>
        public void Close()
        {
            if (!Closed)
            {
                Closed = true;
                storageArea = DisposeTool.Dispose(storageArea);
                LiveRecycler = DisposeTool.Dispose(LiveRecycler);
                config = DisposeTool.Dispose(config);
                headers = DisposeTool.Dispose(headers);
                tables = null;
                increments = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        public long DBID
        {
            get { return dbid; }
        }

        public string Name
        {
            get { return name; }
        }

        public TableSystem GetTables()
        {
            return tables;
        }

        internal HeaderSystem GetHeaders()
        {
            return headers;
        }

        internal IncrementSystem GetIncrements()
        {
            return increments;
        }

        internal DatabaseConfig GetConfig()
        {
            return config;
        }

        public IBoxRecycler GetRecycler()
        {
            return LiveRecycler;
        }

        public CubeEntry Cube(Socket socket)
        {
            if (Closed)
            {
                return Logger.DatabaseClosed.Throw<CubeEntry>();
            }
            // A socket without a source address gets this database's ID as its source and keeps
            // its ID, destination and tag.
            if (socket.SourceAddress == 0)
            {
                socket = Socket.Create(socket.ID, dbid, socket.DestAddress, socket.Tag);
            }
            var session = storageArea.Begin(socket);
            return new CubeEntry(this, session);
        }
    }
}
