/*
 * Turns a small query language into a Query tree and evaluates it over the records of a table's
 * primary index. QueryParser first splits the text into tokens. It then reads "from", an optional
 * where clause built from QNode comparisons joined with & and |, and an optional limit. Bind fills
 * the '?' arguments into a QueryBinding. QueryRunner.Execute stacks lazy node filters on the
 * index: the where filter, then skip/take, then conversion into entities. Each Node decodes its
 * record only when the filter asks for it. The rest are enumerator pieces, a page-tree search,
 * byte-order comparison and small helpers for walking and printing query trees.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using lanlaNix.LocalServer;

namespace lanlaNix.ByteCodes
{
    /// <summary>
    /// A value in a query: the index of a '?' argument, or a literal.
    /// </summary>
    internal sealed class QValue
    {
        /// <summary>
        /// Set to -1 for a literal. Otherwise it is the position of the '?' among all '?' in the
        /// query, counted from the left.
        /// </summary>
        public int Arg = -1;
        public object Literal;

        /// <summary>
        /// An argument index past the end of args raises IndexOutOfRangeException.
        /// </summary>
        public object Get(object[] args)
        {
            return Arg >= 0 ? args[Arg] : Literal;
        }

        /// <summary>
        /// Shows arguments as "?" rather than their bound values, so the text stays the same
        /// whatever gets bound.
        /// </summary>
        public override string ToString()
        {
            return Arg >= 0 ? "?" : Convert.ToString(Literal);
        }
    }

    internal sealed class QNode
    {
        public const int And = 2;
        public const int Or = 3;
        /// <summary>
        /// And (2) and Or (3) mark branch nodes. Any other kind, such as QueryReference.QName (1)
        /// from the parser, is evaluated as a field comparison.
        /// </summary>
        public int Kind;
        public string Field;
        public string Op;
        public QValue Value;
        public QNode Left;
        public QNode Right;

        /// <summary>
        /// A field the record lacks matches nothing.
        /// </summary>
        public bool Eval(Dictionary<string, object> doc, object[] args)
        {
            // Both branches short-circuit, so the right side is not evaluated, nor its record
            // fields read, once the left side decides the result.
            if (Kind == And)
            {
                return Left.Eval(doc, args) && Right.Eval(doc, args);
            }
            if (Kind == Or)
            {
                return Left.Eval(doc, args) || Right.Eval(doc, args);
            }
            object v;
            // The missing-field rule holds for "!=" too: a record without the field fails "x !=
            // 1".
            if (!doc.TryGetValue(Field, out v))
            {
                return false;
            }
            object a = Value.Get(args);
            // An enum argument is turned into its underlying integer so it can be compared with
            // the numbers stored in records.
            if (a != null && a.GetType().IsEnum)
            {
                a = Convert.ChangeType(a, Enum.GetUnderlyingType(a.GetType()));
            }
            // Two values are compared only when both are non-null and either both count as numbers
            // to KeyComparer.IsNumber or both have the same runtime type. For example, a string
            // field against a bool literal is not comparable.
            bool comparable = v != null && a != null
                && ((KeyComparer.IsNumber(v) && KeyComparer.IsNumber(a)) || v.GetType() == a.GetType());
            int c = comparable ? KeyComparer.Instance.Compare(v, a) : 0;
            switch (Op)
            {
                case "==":
                    // When the values cannot be compared, "==" holds only if both are null, and
                    // "!=" holds unless both are null. The ordering operators are then always
                    // false.
                    return comparable ? c == 0 : (v == null && a == null);
                case "!=":
                    return comparable ? c != 0 : !(v == null && a == null);
                case "<":
                    return comparable && c < 0;
                case "<=":
                    return comparable && c <= 0;
                case ">":
                    return comparable && c > 0;
                // Only ">=" reaches this branch from parsed text, because ParsePrimary accepts
                // just the six operators.
                default:
                    return comparable && c >= 0;
            }
        }
    }

    internal sealed class QueryReference
    {
        /// <summary>
        /// Used as the Kind of comparison nodes. It differs from And and Or, which is all that Eval
        /// needs.
        /// </summary>
        public const int QName = 1;
    }

    internal sealed class Query
    {
        public string QL;
        public string Table;
        public QNode Where;
        /// <summary>
        /// Skip and Take are either both null, when there is no limit clause, or both set.
        /// </summary>
        public QValue Skip;
        public QValue Take;
    }

    internal class Quest<V>
    {
        public Query Query;
        public object[] Args;
        public long Skip;
        /// <summary>
        /// -1 means no limit. Bind keeps it at -1 when the query has no limit clause.
        /// </summary>
        public long Take = -1;
    }

    internal class QueryPlan<V> : Quest<V>
    {
    }

    internal sealed class QueryBinding<V> : QueryPlan<V>
    {
    }

    /// <summary>
    /// Reads "from &lt;table&gt; [where &lt;condition&gt;] [limit &lt;skip&gt;[, &lt;take&gt;]]" with == != &lt; &lt;= &gt; &gt;= &amp; | ( )
    /// and '?' arguments.
    /// </summary>
    internal sealed class QueryParser
    {
        private readonly List<string> tokens = new List<string>();
        private readonly string ql;
        private int pos;
        private int args;

        /// <summary>
        /// Splits the text into tokens. Runs of letters, digits, '_' and '.' form one token, and a
        /// '-' is allowed only as its first character. So "-1.5" is one token, while "a-b" gives
        /// "a" and then "-b".
        /// </summary>
        private QueryParser(string ql)
        {
            this.ql = ql;
            int i = 0;
            while (i < ql.Length)
            {
                char ch = ql[i];
                if (char.IsWhiteSpace(ch))
                {
                    i++;
                    continue;
                }
                int start = i;
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '.' || ch == '-')
                {
                    while (i < ql.Length && (char.IsLetterOrDigit(ql[i]) || ql[i] == '_' || ql[i] == '.' || (ql[i] == '-' && i == start)))
                    {
                        i++;
                    }
                }
                else if (ch == '\'' || ch == '"')
                {
                    // A quoted string runs to the next matching quote character and has no
                    // escapes. The token keeps both quotes. An unclosed quote fails the parse.
                    i = ql.IndexOf(ch, i + 1);
                    if (i < 0)
                    {
                        Fail();
                    }
                    i++;
                }
                else if ((ch == '=' || ch == '!' || ch == '<' || ch == '>') && i + 1 < ql.Length && ql[i + 1] == '=')
                {
                    // Only ==, !=, <= and >= are read as two characters. A lone '=' becomes its
                    // own token, and ParsePrimary then rejects it.
                    i += 2;
                }
                else
                {
                    // Every other character, such as ( ) & | , ? < >, is a one-character token.
                    i++;
                }
                tokens.Add(ql.Substring(start, i - start));
            }
        }

        public static Query Parse(string QL, Reflect reflect)
        {
            var p = new QueryParser(QL);
            var q = new Query { QL = QL };
            // Keywords are matched with OrdinalIgnoreCase, so "FROM" and "Where" are accepted too.
            p.Expect("from");
            q.Table = p.Next();
            if (p.Is("where"))
            {
                p.pos++;
                q.Where = p.ParseOr();
            }
            if (p.Is("limit"))
            {
                p.pos++;
                q.Skip = p.ParseValue();
                if (p.Is(","))
                {
                    p.pos++;
                    q.Take = p.ParseValue();
                }
                else
                {
                    // A single limit value is the take count, with skip set to 0: "limit 10" gives
                    // skip 0, take 10, and "limit 5, 10" gives skip 5, take 10.
                    q.Take = q.Skip;
                    q.Skip = new QValue { Literal = 0L };
                }
            }
            // Any token left over, such as a trailing ")" or a second table name, fails the whole
            // query.
            if (p.pos != p.tokens.Count)
            {
                p.Fail();
            }
            return q;
        }

        public static QueryBinding<V> Bind<V>(Query query, object[] args)
        {
            // A null args array becomes empty, so a query with no '?' still binds.
            var b = new QueryBinding<V> { Query = query, Args = args ?? new object[0] };
            if (query.Skip != null)
            {
                // Arguments are converted with Convert.ToInt64, so "limit ?" accepts an int, a
                // long or a numeric string.
                b.Skip = Convert.ToInt64(query.Skip.Get(b.Args));
                b.Take = Convert.ToInt64(query.Take.Get(b.Args));
            }
            return b;
        }

        /// <summary>
        /// Because ParseOr is built on ParseAnd, &amp; binds tighter than |, and both fold to the
        /// left. For example, "a==1 | b==2 &amp; c==3" parses as a==1 | (b==2 &amp; c==3).
        /// </summary>
        private QNode ParseOr()
        {
            QNode left = ParseAnd();
            while (Is("|"))
            {
                pos++;
                left = new QNode { Kind = QNode.Or, Left = left, Right = ParseAnd() };
            }
            return left;
        }

        private QNode ParseAnd()
        {
            QNode left = ParsePrimary();
            while (Is("&"))
            {
                pos++;
                left = new QNode { Kind = QNode.And, Left = left, Right = ParsePrimary() };
            }
            return left;
        }

        private QNode ParsePrimary()
        {
            if (Is("("))
            {
                pos++;
                QNode inner = ParseOr();
                Expect(")");
                return inner;
            }
            // The field token is taken as it stands, without checking that it looks like a name.
            var node = new QNode { Kind = QueryReference.QName, Field = Next() };
            node.Op = Next();
            if (Array.IndexOf(new[] { "==", "!=", "<", "<=", ">", ">=" }, node.Op) < 0)
            {
                Fail();
            }
            node.Value = ParseValue();
            return node;
        }

        private QValue ParseValue()
        {
            string t = Next();
            if (t == "?")
            {
                // Numbers arguments in the order they are parsed. In "from T where a == ? & b > ?
                // limit ?", the three '?' get 0, 1 and 2.
                return new QValue { Arg = args++ };
            }
            // The surrounding quotes are cut off, so 'abc' gives abc.
            if (t[0] == '\'' || t[0] == '"')
            {
                return new QValue { Literal = t.Substring(1, t.Length - 2) };
            }
            // The true, false and null literals must be lowercase here, unlike the keywords.
            // "TRUE" fails the parse.
            if (t == "true" || t == "false")
            {
                return new QValue { Literal = t == "true" };
            }
            // A null literal is a QValue with no argument and a null Literal.
            if (t == "null")
            {
                return new QValue();
            }
            long l;
            double d;
            // A whole number is read as long before double is tried, so "3" gives 3L and "3.0" or
            // "1e3" gives a double.
            if (long.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out l))
            {
                return new QValue { Literal = l };
            }
            if (double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d))
            {
                return new QValue { Literal = d };
            }
            // Any other word, such as an unquoted name, fails. The return only satisfies the
            // compiler.
            Fail();
            return null;
        }

        private bool Is(string token)
        {
            return pos < tokens.Count && string.Equals(tokens[pos], token, StringComparison.OrdinalIgnoreCase);
        }

        private void Expect(string token)
        {
            if (!Is(token))
            {
                Fail();
            }
            pos++;
        }

        /// <summary>
        /// Running out of tokens counts as a syntax error, so a cut-off query like "from" fails
        /// here.
        /// </summary>
        private string Next()
        {
            if (pos >= tokens.Count)
            {
                Fail();
            }
            return tokens[pos++];
        }

        /// <summary>
        /// Reports the whole query text, not the position of the bad token.
        /// </summary>
        private void Fail()
        {
            LogMessage.QuerySyntax.Throw(ql);
        }
    }

    internal sealed class QueryRunner
    {
        /// <summary>
        /// Keys in index order, filtered by the where clause, cut by the limit, then read as V
        /// (keys alone when V is object).
        /// </summary>
        public static IEnumerable<V> Execute<V>(CubeEntry cube, QueryPlan<V> plan, bool useIndex, bool reverse) where V : class, new()
        {
            Table table;
            // An unknown table name is reported through Logger.TableNotFound.
            if (!cube.GetMetadata().TryGetValue(plan.Query.Table, out table))
            {
                return Logger.TableNotFound.Throw<IEnumerable<V>>(plan.Query.Table);
            }
            // Records are always walked through the table's primary index. reverse only changes
            // the direction of that walk.
            IndexTable index = cube.GetIndexTable(table.PrimaryIndex().Name);
            IEnumerable<Node> nodes = index.Nodes(reverse);
            // These wrappers only store their source, so no record is read or decoded until the
            // result is enumerated.
            if (plan.Query.Where != null)
            {
                nodes = new IteratorWhereSet(nodes, plan.Query.Where, plan.Args);
            }
            // The limit wraps the where filter, so skip and take count matching records only. With
            // skip 2 and take 3, the first two matches are dropped and the next three returned.
            if (plan.Skip > 0 || plan.Take >= 0)
            {
                nodes = new IteratorQSkipSet(nodes, plan.Skip, plan.Take);
            }
            return new IteratorEntitySet<V>(nodes, SerializerFactory.Get<V>(), index.Store);
        }
    }

    /// <summary>
    /// One key of an index and its record, read only when asked.
    /// </summary>
    internal sealed class Node
    {
        /// <summary>
        /// Index and location are kept so the record bytes can be read on demand instead of being
        /// loaded with the key.
        /// </summary>
        private readonly IndexTable index;
        public readonly object KeyValue;
        private readonly Locator at;
        /// <summary>
        /// Holds the decoded record once Document() has run. Later calls reuse it.
        /// </summary>
        private Dictionary<string, object> doc;

        public Node(IndexTable index, object key, Locator at)
        {
            this.index = index;
            KeyValue = key;
            this.at = at;
        }

        public byte[] Bytes()
        {
            return index.Store.Bytes(at);
        }

        public Dictionary<string, object> Document()
        {
            if (doc == null)
            {
                doc = Codec.DecodeDictionary(Bytes(), 0);
            }
            return doc;
        }

        /// <summary>
        /// Reports only whether the record has already been decoded. The comparer is not consulted.
        /// </summary>
        public bool Access(Comparer comparer)
        {
            return doc != null;
        }

        /// <summary>
        /// Forces the record to be decoded now, so that later reads of it do not pay for decoding.
        /// </summary>
        public void Prefetch(Comparer comparer)
        {
            Document();
        }

        /// <summary>
        /// Encodes only the key, into a new byte array on each call.
        /// </summary>
        public byte[] Key()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            Codec.WriteValue(w, KeyValue);
            w.Flush();
            return ms.ToArray();
        }

        public int Length()
        {
            return at.Length;
        }

        public V ToEntity<V>(Serializer<V> mapping, Store box) where V : class
        {
            // When V is object, the key itself is the result and no record bytes are read.
            if (typeof(V) == typeof(object))
            {
                return KeyValue as V;
            }
            // Reads the bytes again from the store passed in, instead of using the cached
            // dictionary, and deserializes them as V.
            return (V)mapping.Deserialize(new ByteBuffer(box.Bytes(at)));
        }
    }

    internal sealed class IteratorWhereSet : IteratorAccessSet
    {
        private readonly QNode condition;
        private readonly object[] args;

        public IteratorWhereSet(IEnumerable<Node> source, QNode condition, object[] args) : base(source)
        {
            this.condition = condition;
            this.args = args;
        }

        /// <summary>
        /// Decodes the node's record in order to test the condition, so every node that reaches the
        /// filter has its record decoded.
        /// </summary>
        public override bool Accept(Node node)
        {
            return condition.Eval(node.Document(), args);
        }
    }

    internal abstract partial class IteratorAccessSet
    {
        private readonly IEnumerable<Node> source;

        protected IteratorAccessSet(IEnumerable<Node> source)
        {
            this.source = source;
        }

        public abstract bool Accept(Node node);

        public IEnumerator<Node> GetEnumerator()
        {
            return new Enumerator(this, source.GetEnumerator());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        partial class Enumerator
        {
            private IteratorAccessSet set;
            private IEnumerator<Node> original;
            private Node curr;

            public void Reset()
            {
                original.Reset();
            }
        }
    }

    internal sealed partial class IteratorQSkipSet
    {
        private readonly IEnumerable<Node> source;
        private readonly long skip;
        private readonly long take;

        public IteratorQSkipSet(IEnumerable<Node> source, long skip, long take)
        {
            this.source = source;
            this.skip = skip;
            this.take = take;
        }

        public IEnumerator<Node> GetEnumerator()
        {
            return new Enumerator(source.GetEnumerator(), skip, take);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        sealed partial class Enumerator
        {
            private IEnumerator<Node> original;
            private long qskip;
            private long qtake;
            private long take;

            /// <summary>
            /// Besides rewinding the source, this calls Init so the skip and take counts start
            /// again.
            /// </summary>
            public void Reset()
            {
                original.Reset();
                Init();
            }
        }
    }

    internal sealed partial class IteratorEntitySet<V>
    {
        private readonly IEnumerable<Node> nodes;
        private readonly Serializer<V> mapping;
        private readonly Store box;

        public IteratorEntitySet(IEnumerable<Node> nodes, Serializer<V> mapping, Store box)
        {
            this.nodes = nodes;
            this.mapping = mapping;
            this.box = box;
        }

        public IEnumerator<V> GetEnumerator()
        {
            return new Enumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        sealed partial class Enumerator
        {
            private IteratorEntitySet<V> set;
            private IEnumerator<Node> original;
            private V curr;

            /// <summary>
            /// Clears the current entity so no value from before the reset remains visible.
            /// </summary>
            public void Reset()
            {
                original.Reset();
                curr = null;
            }
        }
    }

    internal sealed partial class CubeEntry
    {
        /// <summary>
        /// Exposes the cube's updateCount. SQLCube reads it to notice writes made while a query is
        /// running.
        /// </summary>
        internal int Version
        {
            get { return updateCount; }
        }

        private sealed partial class CubeEnumerable<V> where V : class
        {
            /// <summary>
            /// Steps through the result by way of SQLCube, which stops when the cube changes.
            /// </summary>
            private sealed class Enumerator : IEnumerator<V>
            {
                private readonly IEnumerator<V> inner;

                public Enumerator(CubeEntry owner, IEnumerable<V> items, QueryPlan<V> plan)
                {
                    // Every member of this enumerator forwards to the one SQLCube.Open returns.
                    inner = SQLCube.Open<V>(owner, items, plan);
                }

                public V Current
                {
                    get { return inner.Current; }
                }

                object IEnumerator.Current
                {
                    get { return inner.Current; }
                }

                public bool MoveNext()
                {
                    return inner.MoveNext();
                }

                public void Reset()
                {
                    inner.Reset();
                }

                public void Dispose()
                {
                    inner.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// A cube seen by a running query: its version tells whether it changed under the query.
    /// </summary>
    sealed partial class SQLCube
    {
        private CubeEntry cube;

        private SQLCube(CubeEntry cube)
        {
            this.cube = cube;
        }

        internal int Version
        {
            get { return cube.Version; }
        }

        /// <summary>
        /// After this call, reading Version fails, because the cube reference is gone.
        /// </summary>
        public void Dispose()
        {
            cube = null;
        }

        /// <summary>
        /// Wraps the cube in a new SQLCube for each enumeration, and returns the enumerator of the
        /// wrapping enumerable.
        /// </summary>
        internal static IEnumerator<V> Open<V>(CubeEntry cube, IEnumerable<V> items, Quest<V> quest) where V : class
        {
            return new QuestEnumerableAntecedent<V>(new SQLCube(cube), items, quest).GetEnumerator();
        }

        sealed partial class QuestEnumerableAntecedent<V>
        {
            private readonly SQLCube cube;
            private readonly IEnumerable<V> items;
            private readonly Quest<V> quest;

            public QuestEnumerableAntecedent(SQLCube cube, IEnumerable<V> items, Quest<V> quest)
            {
                this.cube = cube;
                this.items = items;
                this.quest = quest;
            }

            public IEnumerator<V> GetEnumerator()
            {
                return new QuestEnumeratorAntecedent(cube, items, quest);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            sealed partial class QuestEnumeratorAntecedent
            {
                private SQLCube parentCube;
                private Quest<V> quest;
                private int version;
                private IEnumerator<V> enumerator;

                /// <summary>
                /// Takes the current cube version again after rewinding, so a reset enumeration
                /// checks for changes from now on rather than from its first start.
                /// </summary>
                public void Reset()
                {
                    enumerator.Reset();
                    version = parentCube.Version;
                }
            }
        }
    }

    internal sealed class QueryLogicHelper
    {
        /// <summary>
        /// Returns the original query text, not a rebuilt form of the tree.
        /// </summary>
        public static string Serialize<V>(Quest<V> quest)
        {
            return quest.Query.QL;
        }

        /// <summary>
        /// Walks the where tree depth-first, each node before its children and left before right.
        /// For Or(A, And(B, C)) the visit order is Or, A, And, B, C.
        /// </summary>
        public static void IteratorEachQueryLogic<V>(Quest<V> quest, Func<QNode, bool> visit)
        {
            var stack = new Stack<QNode>();
            if (quest.Query.Where != null)
            {
                stack.Push(quest.Query.Where);
            }
            while (stack.Count > 0)
            {
                QNode n = stack.Pop();
                // A false from visit stops the whole walk, not just the current branch.
                if (!visit(n))
                {
                    return;
                }
                // Right is pushed before Left so Left is popped, and visited, first.
                if (n.Right != null)
                {
                    stack.Push(n.Right);
                }
                if (n.Left != null)
                {
                    stack.Push(n.Left);
                }
            }
        }
    }

    internal sealed class RefQuest
    {
        public readonly string FormatString;

        /// <summary>
        /// Gives text such as "age &gt;= ?" or "name == Bob", because QValue prints arguments as
        /// "?".
        /// </summary>
        public RefQuest(QNode node)
        {
            FormatString = node.Field + " " + node.Op + " " + node.Value;
        }
    }

    internal sealed class PrimitiveTypes
    {
        public static readonly HashSet<Type> Known = new HashSet<Type>
        {
            typeof(object), typeof(bool), typeof(byte), typeof(short), typeof(int), typeof(long), typeof(float),
            typeof(double), typeof(decimal), typeof(string), typeof(char), typeof(DateTime), typeof(Guid), typeof(byte[]),
        };
    }

    internal sealed class PrimitiveWrapper<V>
    {
        public static readonly PrimitiveWrapper<V> Instance = new PrimitiveWrapper<V>();

        /// <summary>
        /// The stored field names of V with their types.
        /// </summary>
        public object ReferenceInfo(object value)
        {
            // The value argument is not used. The result depends only on V, giving entries such as
            // "Age:Int32".
            var names = new List<string>();
            foreach (var f in Codec.Fields(typeof(V)))
            {
                names.Add(f.Name + ":" + f.FieldType.Name);
            }
            return names;
        }
    }

    internal sealed class IteratorAccessFinished
    {
        /// <summary>
        /// Disposes the enumerator and gives null to store back.
        /// </summary>
        public static T Close<T>(T enumerator) where T : class
        {
            // Returns null so callers can close and clear a field in one statement.
            var d = enumerator as IDisposable;
            if (d != null)
            {
                d.Dispose();
            }
            return null;
        }
    }

    internal abstract class IteratorSet
    {
        public abstract IEnumerator<Node> Iterate();
    }

    internal sealed partial class Enumerator
    {
        private IteratorSet set;
        private IEnumerator<Node> items;

        /// <summary>
        /// Asks the set for a fresh iterator instead of rewinding the old one.
        /// </summary>
        public void Reset()
        {
            items = set.Iterate();
        }
    }

    internal partial class IteratorUnionSet
    {
        private readonly List<Node> nodes;
        private readonly Comparer comparer;

        public IteratorUnionSet(List<Node> nodes, Comparer comparer)
        {
            this.nodes = nodes;
            this.comparer = comparer;
        }

        public IEnumerator<Node> GetEnumerator()
        {
            return new Enumerator(nodes, comparer);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        partial class Enumerator
        {
            private IEnumerator<Node> original;
            private Comparer c;
            private List<Node> sortednodes;
            private int offset;

            /// <summary>
            /// Rewinds the source and the read offset. sortednodes is left as it was.
            /// </summary>
            public void Reset()
            {
                original.Reset();
                offset = 0;
            }
        }
    }

    internal sealed class BytesCompare
    {
        /// <summary>
        /// Compares byte by byte as unsigned values, and when one array is a prefix of the other,
        /// the shorter comes first. [1,3] is after [1,2,9], and [1,2] is before [1,2,0].
        /// </summary>
        public static int Compare(byte[] a, byte[] b)
        {
            for (int i = 0; i < a.Length && i < b.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return a[i].CompareTo(b[i]);
                }
            }
            return a.Length.CompareTo(b.Length);
        }
    }

    abstract partial class IteratorFinishSet<C, S, T>
    {
        protected readonly FastStack<S> stack;
        protected T cache;

        public abstract bool MoveNext();

        /// <summary>
        /// Empties the stack and drops the cached item, so the next MoveNext starts from nothing.
        /// </summary>
        public void Reset()
        {
            stack.Clear();
            cache = null;
        }
    }

    /// <summary>
    /// A last-in, first-out stack stored in a list, with pushes and pops at the end.
    /// </summary>
    internal sealed class FastStack<S> where S : class
    {
        private readonly List<S> items = new List<S>();

        public static FastStack<S> Create()
        {
            return new FastStack<S>();
        }

        public bool IsEmpty
        {
            get { return items.Count == 0; }
        }

        public void Push(S item)
        {
            items.Add(item);
        }

        public S Pop()
        {
            // Popping an empty stack raises ArgumentOutOfRangeException. Callers check IsEmpty
            // first.
            S item = items[items.Count - 1];
            items.RemoveAt(items.Count - 1);
            return item;
        }

        public void Clear()
        {
            items.Clear();
        }
    }

    partial class TreeRange<T>
    {
        private sealed partial class Enumerator
        {
            private State state;
        }
    }

    internal sealed class TreeEnumerable<T> : IEnumerable<T> where T : class
    {
        public static readonly IEnumerable<T> Empty = EnumeratorEnumerable<T>.Default;

        private readonly IEnumerator<T> enumerator;

        public TreeEnumerable(IEnumerator<T> enumerator)
        {
            this.enumerator = enumerator;
        }

        /// <summary>
        /// Hands out the same enumerator every time, so this can only be walked once. A second
        /// foreach carries on from where the first one stopped.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return enumerator;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return enumerator;
        }
    }

    internal sealed partial class EnumeratorEnumerable<T>
    {
        internal sealed class EmptyEnumerator : IEnumerator<T>
        {
            public T Current
            {
                get { return null; }
            }

            object IEnumerator.Current
            {
                get { return null; }
            }

            /// <summary>
            /// Always empty: MoveNext is always false and Current is always null. Reset and Dispose
            /// therefore do nothing observable.
            /// </summary>
            public bool MoveNext()
            {
                return false;
            }

            public void Reset()
            {
                MoveNext();
            }

            public void Dispose()
            {
                Reset();
            }
        }
    }

    /// <summary>
    /// A page of a key tree: up to 255 entries in slots 1..Count, and a child page id beside each
    /// slot (0 when none).
    /// </summary>
    internal sealed class Page<T> where T : class
    {
        public readonly PageBlock<T> Block;

        public Page(PageBlock<T> block)
        {
            Block = block;
        }

        /// <summary>
        /// Compares by reference, so two pages holding equal content are still different pages.
        /// </summary>
        public static bool IsSame(Page<T> a, object b)
        {
            return ReferenceEquals(a, b);
        }
    }

    internal sealed class PageBlock<T> where T : class
    {
        private readonly T[] items;
        private readonly long[] children;

        public PageBlock(T[] items, long[] children)
        {
            this.items = items;
            this.children = children;
        }

        /// <summary>
        /// The item array length cast to a byte, so it matches the length only up to 255 entries.
        /// </summary>
        public byte Count
        {
            get { return (byte)items.Length; }
        }

        /// <summary>
        /// Slots start at 1. Slot 1 is items[0].
        /// </summary>
        public T this[byte slot]
        {
            get { return items[slot - 1]; }
        }

        /// <summary>
        /// A slot past the end of the children array reads as 0, which means no child page.
        /// </summary>
        public long Child(byte slot)
        {
            return slot < children.Length ? children[slot] : 0;
        }

        /// <summary>
        /// The slot holding key, or the complement of the slot it would go in.
        /// </summary>
        public int Search(IComparer comparer, object key)
        {
            // A binary search over the sorted items that gives 1-based slots. For items 10, 20,
            // 30, key 20 returns 2, and key 25 returns ~3 (that is, -4), because it would go in
            // slot 3.
            int lo = 0, hi = items.Length - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                int c = comparer.Compare(items[mid], key);
                if (c == 0)
                {
                    return mid + 1;
                }
                if (c < 0)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            return ~(lo + 1);
        }
    }

    internal sealed class PageTree<T> where T : class
    {
        private readonly Dictionary<long, Page<T>> pages = new Dictionary<long, Page<T>>();

        public Page<T> GetPage(long id)
        {
            // An unknown id raises KeyNotFoundException from the dictionary, rather than returning
            // null.
            return pages[id];
        }
    }

    internal sealed class StopBound
    {
        public object Page;
        public int Position;
    }

    internal sealed class SeekBound
    {
        public object Key;
        public IComparer Comparer;
    }
}
