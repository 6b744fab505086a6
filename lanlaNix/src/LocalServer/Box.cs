using System;
using lanlaNix.ByteCodes;
#pragma warning disable 1591
namespace lanlaNix.LocalServer
{
    /// <summary>
    /// Connection to Database Server.
    /// </summary>
    public abstract class Box : IDisposable
    {
        protected abstract String BeforeCommit();

        internal Reflect reflect;

        internal LocalDatabaseServer localDatabaseServer;

        public readonly long LocalAddress;

        public readonly long DestAddress;

        internal Box(LocalDatabaseServer server, Reflect reflect)
        {
            var socket = reflect.Context.Socket;
            LocalAddress = socket.SourceAddress;
            DestAddress = socket.DestAddress;
            this.reflect = reflect;
            this.localDatabaseServer = server;
        }

        public Binder this[string tableName]
        {
            get
            {
                return Bind(tableName);
            }
        }

        public Binder Bind(string tableName)
        {
            return new Binder(AsLocal(), tableName, FNone.Value);
        }

        public Binder this[string tableName, params Object[] ks]
        {
            get
            {
                return Bind(tableName, ks);
            }
        }

        /// <summary>
        /// No keys at all means "key comes from the value". One key is passed as itself. Two or
        /// more keys are passed as an array for a composite key.
        /// </summary>
        public Binder Bind(string tableName, params Object[] ks)
        {
            if (ks == null || ks.Length == 0)
            {
                return new Binder(AsLocal(), tableName, FNone.Value);
            }
            if (ks.Length == 1)
            {
                return new Binder(AsLocal(), tableName, ks[0]);
            }
            return new Binder(AsLocal(), tableName, ks);
        }

        public Binder this[string tableName, object k]
        {
            get
            {
                return Bind(tableName, k);
            }
        }

        public Binder Bind(string tableName, object k)
        {
            return new Binder(AsLocal(), tableName, k);
        }

        public void Dispose()
        {
            reflect = Disposer.Release(reflect);
            localDatabaseServer = null;
        }

        bool commiting = false;

        /// <summary>
        /// Works only once per box, because reflect is disposed in finally. A nested Commit made
        /// from inside the commit callback returns OK straight away, without doing anything.
        /// </summary>
        public CommitResult Commit(OnCommit commitEvent = null)
        {
            if (commiting)
            {
                return CommitResult.OK;
            }
            try
            {
                // Queued antecedent actions run before the real commit. A failure there is logged
                // and reported as IndexConstraint, and nothing is written.
                String str = BeforeCommit();
                if (str != null)
                {
                    reflect.Log().Message = str;
                    return CommitResult.IndexConstraint;
                }
                return CommitResults.From(reflect.Commit(commitEvent == null ? null : new CommitCallback(delegate
                {
                    commiting = true;
                    try
                    {
                        commitEvent();
                    }
                    finally
                    {
                        commiting = false;
                    }
                })));
            }
            finally
            {
                commitEvent = null;
                reflect.Dispose();
            }
        }


        /// <summary>
        /// Select Primary-keys form TableName where order by OrderBy.
        /// </summary>
        /// <example>
        /// Binary:
        /// select("TableName");
        /// select("TableName orderBy");
        /// select("TableName * * orderBy");
        /// 
        /// select("TableName where Name=~%foobar%");
        /// select("TableName where Name=~foobar");
        /// select("TableName where Name=lanlaNix");
        /// 
        /// select("TableName where Name=? & (ID=? | ID=?)", "lanlaNix",1, 100);
        /// select("TableName where Name=lanlaNix & !(ID=1 | ID=100)");
        /// 
        /// </example>
        /// <param name="QL">Query Language</param>
        /// <param name="arguments">Arguments bound QL question mark.</param>
        /// <returns></returns>
        /// 
        public long SelectCount(String QL, params Object[] arguments)
        {
            // A leading '*' marks a limited select. It is removed before parsing, so an empty QL
            // throws IndexOutOfRangeException.
            Boolean limit = false;
            if (QL[0] == '*')
            {
                QL = QL.Substring(1);
                limit = true;
            }
            long count = 0L;
            var dql = Parse(QL);
            QueryBinding<Object> from = QueryParser.Bind<Object>(dql, arguments);
            var enu = reflect.Select<Object>(from, limit, false);

            if (enu == null)
            {
                return count;
            }

            foreach (var v in enu)
            {
                ++count;
            }
            return count;
        }

        /// <summary>
        /// Select values form TableName where order by OrderBy.
        /// </summary>
        /// <example>
        /// Binary:
        /// select("TableName");
        /// select("TableName orderBy");
        /// select("TableName * * orderBy");
        /// select("TableName **** orderBy");
        /// 
        /// select("TableName where Name=~%foobar%");
        /// select("TableName where Name=~foobar");
        /// select("TableName where Name=lanlaNix");
        /// 
        /// select("TableName where Name=? & (ID=? | ID=?)", "lanlaNix",1, 100);
        /// select("TableName where Name=lanlaNix & !(ID=1 | ID=100)");
        /// 
        /// 
        /// </example>
        /// <param name="QL">Query Language</param>
        /// <param name="arguments">Arguments bound QL question mark.</param>
        /// <returns></returns>
        /// 
        public lanlaNix.LocalServer.IBEnumerable<V> Select<V>(String QL, params Object[] arguments) where V : class, new()
        {
            // The '*' and '!' prefix flags may come in either order within the first two
            // characters. The QL must be at least two characters long, or this line throws.
            var limit = QL[0] == '*' || QL[1] == '*';
            var yield = QL[0] == '!' || QL[1] == '!';
            if (limit && yield) { QL = QL.Substring(2); } else if (limit || yield) { QL = QL.Substring(1); }
            QueryBinding<V> from = QueryParser.Bind<V>(Parse(QL), arguments);
            return reflect.Select<V>(from, limit, yield);
        }

        internal Query Parse(string QL)
        {
            return QueryParser.Parse(QL, reflect);
        }

        private ILocalBox AsLocal()
        {
            return (ILocalBox)this;
        }
    }

    /// <summary>
    /// It is a subset of ILocalBox - for explicit uses.
    /// </summary>
    public abstract class IBox : Box
    {
        internal IBox(LocalDatabaseServer server, Reflect reflect) : base(server, reflect) { }
    }

    /// <summary>
    /// Connection to Database Server.
    /// </summary>
    public sealed class ILocalBox : IBox
    {

        internal ILocalBox(LocalDatabaseServer server, Reflect reflect) : base(server, reflect) { }


        /// <summary>
        /// Select an objected from a key of table.
        /// </summary>
        /// <returns>Null when not exist.</returns>
        ///
        public V SelectByKey<K, V>(string tableName, bool keep, K k) where K : class where V : class, new()
        {
            // SelectKey fills obj only when it reports success; otherwise null is returned.
            V obj = default(V);
            if (reflect.SelectKey(tableName, keep, k, ref obj))
            {
                return obj;
            }
            return null;
        }

        private DirectRef LogAndLocate(String tableName, ActionType action, UpdateRecord record)
        {
            if (record != null)
            {
                // Only a master records the change in the BLog, so replication sees the same
                // action. Every caller still gets the record's location.
                if (reflect.IsMaster())
                {
                    reflect.Log().AppendBLog(tableName, action, record);
                }
                var addr = record.GetLocation();
                return new DirectRef(addr.Address, addr.Length);
            }
            return DirectRef.Zero;
        }

        /// <summary>
        /// Insert an objected to a table.
        /// </summary>
        /// <param name="v">The value inserted to the database.</param>
        /// <param name="fixedLength">Reserved size for this object (Can be changed).</param>
        /// <returns>DirectRef.Zero when Null, Address is not 0 when successful inserted</returns>
        public DirectRef Insert<V>(String tableName, V v, int fixedLength) where V : class
        {
            if (v == null)
            {
                return DirectRef.Zero;
            }
            // Dictionaries other than IDictionary<string, object> are refused with an error.
            if (v is System.Collections.IDictionary && !(v is System.Collections.Generic.IDictionary<string, object>))
            {
                return Runtime.Error.Throw<DirectRef>(new object[] { "use DB.Convert(obj) to Convert " + typeof(V).FullName });
            }
            return LogAndLocate(tableName, ActionType.Insert, reflect.Insert<V>(tableName, v, fixedLength));
        }

        /// <summary>
        /// Delete an objected to a key of table.
        /// </summary>
        /// <returns>DirectRef.Zero when The key is not exist, Address is not 0 when successful deleted</returns>
        public DirectRef Delete<K>(String tableName, K k) where K : class
        {
            return LogAndLocate(tableName, ActionType.Delete, reflect.Delete<K>(tableName, k));
        }

        /// <summary>
        /// Update an objected to a key of table.
        /// </summary>
        /// <param name="v">The value updated to the database.</param>
        /// <returns>DirectRef.Zero when Null or not exist, Address is not 0 when successful updated</returns>
        public DirectRef Update<K, V>(String tableName, K k, V v) where K : class where V : class
        {
            if (v == null)
            {
                return DirectRef.Zero;
            }
            return LogAndLocate(tableName, ActionType.Update, reflect.Update<K, V>(tableName, k, v));
        }

        System.Collections.Generic.List<IBEntityAntecedent> antecedents;

        /// <summary>
        /// The first antecedent that returns false, or that throws, stops the commit. The list is
        /// cleared even then, so a retried commit does not run the actions a second time.
        /// </summary>
        protected override string BeforeCommit()
        {
            try
            {
                if (antecedents != null)
                {
                    foreach (var antecedent in antecedents)
                    {
                        if (!antecedent.Run(this))
                        {
                            return "FALSE";
                        }
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                var str = e.Message;
                // An empty exception message is replaced, because a null result here would be read
                // as success.
                return (str == null || str.Length == 0) ? "NULL Error" : str;
            }
            finally
            {
                antecedents = null;
            }
        }

    }
}
#pragma warning restore 1591
