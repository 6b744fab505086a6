/*
 * Wraps the database's query, page-tree and set walks in chained IEnumerator implementations, each
 * pulling from the enumerator beneath it. A query enumerator checks the owning cube's version on
 * every step. When creating its source enumerator fails, it rethrows with a diagnostic dump of the
 * query. Set enumerators filter, skip and take, turn nodes into entities, or prefetch union
 * members in key order. The tree range enumerator walks pages with an explicit stack of frames
 * between a seek bound and a stop bound, in either direction. Wrappers over an inner enumerator
 * close it in Dispose through IteratorAccessFinished.Close and store the result back.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;
using lanlaNix.LocalServer.Helper;

namespace lanlaNix.ByteCodes
{
    sealed partial class SQLCube : IDisposable
    {
        sealed partial class QuestEnumerableAntecedent<V> : IEnumerable<V>, IBEnumerable<V> where V : class
        {
            sealed partial class QuestEnumeratorAntecedent : IEnumerator<V>
            {
                /// <summary>
                /// Builds the diagnostic text in a fixed order: exception messages from outermost
                /// to innermost along InnerException, then a "QL::" marker with the serialized
                /// query, then the format string of each query-logic node of kind QName. The list
                /// is rendered by ObjectStringHelper and placed after the prefix and one space.
                /// </summary>
                string FormatExtraInfo(string prefix, Exception e)
                {
                    List<string> exMsg = new List<string>();
                    Exception subEx = e;
                    while (subEx != null)
                    {
                        exMsg.Add(subEx.Message);
                        subEx = subEx.InnerException;
                    }

                    exMsg.Add("QL::");
                    exMsg.Add(QueryLogicHelper.Serialize(this.quest));
                    QueryLogicHelper.IteratorEachQueryLogic(this.quest, (q) =>
                    {
                        if (q.Kind == QueryReference.QName)
                        {
                            exMsg.Add(new RefQuest(q).FormatString);
                        }
                        return true;
                    });
                    // For a V outside the known primitive types, the reference info of V's wrapper
                    // follows a "::Reference::" marker.
                    if (!PrimitiveTypes.Known.Contains(typeof(V)))
                    {
                        exMsg.Add("::Reference::");
                        var refObj = PrimitiveWrapper<V>.Instance.ReferenceInfo(null);
                        exMsg.AddRange((IEnumerable<string>)refObj);
                    }
                    var debugString = ObjectStringHelper.ToObjectString(exMsg);
                    return prefix + " " + debugString;
                }
                public QuestEnumeratorAntecedent(SQLCube parent, IEnumerable<V> enums, Quest<V> quest) {
                    this.parentCube = parent;
                    this.quest = quest;
                    // The cube version is captured once here, so a cube changed after this
                    // enumerator was created sends MoveNext to LEC.CubeVersion.Throw instead of
                    // the source.
                    this.version = this.parentCube.Version;
                    try
                    {
                        this.enumerator = enums.GetEnumerator();
                    }
                    catch (Exception e)
                    {
                        // Only a failure of GetEnumerator itself is wrapped, with the "GET" prefix
                        // and the original exception passed along; failures during MoveNext are
                        // not.
                        ExceptionHelper.Throw(FormatExtraInfo("GET", e), e);
                    }
                }
                public void Dispose()
                {
                    this.enumerator = IteratorAccessFinished.Close(this.enumerator);

                    this.parentCube = null;
                }
                public V Current
                {
                    get { return this.enumerator.Current; }
                }
                object System.Collections.IEnumerator.Current
                {
                    get { return this.Current; }
                }
                public bool MoveNext()
                {
                    // The check runs before the source is touched, so the first MoveNext after a
                    // version change never advances the inner enumerator.
                    if (this.version != this.parentCube.Version)
                    {
                        return LEC.CubeVersion.Throw<bool>();
                    }
                    bool next = this.enumerator.MoveNext();
                    return next;
                }
            }

        }
    }
    internal sealed partial class Enumerator : IEnumerator<Node>
    {
        /// <summary>
        /// Iterate is called once, in the constructor, so the underlying walk starts when this
        /// enumerator is created and the members below only forward to it.
        /// </summary>
        public Enumerator(IteratorSet set) {
            this.set = set;
            this.items = set.Iterate();
        }
        public Node Current
        {
            get
            {
                return this.items.Current;
            }
        }

        public void Dispose()
        {
            this.set = null;
            this.items = IteratorAccessFinished.Close(this.items);
        }

        object System.Collections.IEnumerator.Current
        {
            get
            {
                return this.Current;
            }
        }

        public bool MoveNext()
        {
            return this.items.MoveNext();
        }

    }
    internal abstract partial class IteratorAccessSet : IEnumerable<Node>
    {
        partial class Enumerator : IEnumerator<Node>
        {
            public Enumerator(IteratorAccessSet set, IEnumerator<Node> itor)
            {
                this.set = set;
                this.original = itor;
            }
            public Node Current
            {
                get { return this.curr; }
            }

            public void Dispose()
            {
                this.original = IteratorAccessFinished.Close(this.original);
            }

            public bool MoveNext()
            {
                // Nodes rejected by the owning set's Accept are skipped. curr is set before the
                // test, so after a false return it still holds the last node read, rejected or
                // not.
                while (this.original.MoveNext())
                {
                    this.curr = this.original.Current;
                    if (this.set.Accept(this.curr))
                    {
                        return true;
                    }
                }
                return false;
            }

            object System.Collections.IEnumerator.Current
            {
                get { return this.Current; }
            }

        }
    }

    internal partial class IteratorUnionSet : IEnumerable<Node>
    {
        partial class Enumerator : IEnumerator<Node>
        {
            /// <summary>
            /// Probes four positions once: first, last, middle and a third of the way in. For
            /// example, 10 nodes probe indexes 0, 9, 5 and 3, while one node probes index 0 four
            /// times. If every probe's Access is true, sortednodes stays null and MoveNext only
            /// forwards.
            /// </summary>
            public Enumerator(List<Node> nodes, Comparer comparer)
            {
                this.original = nodes.GetEnumerator();
                this.c = comparer;
                if (nodes.Count > 0)
                {
                    int cc = 0;
                    int[] AccessAry = { 0, nodes.Count - 1, nodes.Count / 2, nodes.Count / 3 };
                    foreach (int idx in AccessAry)
                    {
                        if (nodes[idx].Access(this.c))
                        {
                            cc++;
                        }
                    }
                    if (cc != AccessAry.Length)
                    {
                        // A sorted copy is made, so the caller still gets the list's own order
                        // from original while prefetching follows byte-key order.
                        this.sortednodes = new List<Node>(nodes);
                        this.sortednodes.Sort((a, b) => BytesCompare.Compare(a.Key(), b.Key()));
                    }

                }
            }
            public Node Current
            {
                get { return this.original.Current; }
            }

            public void Dispose()
            {
                this.original = IteratorAccessFinished.Close(this.original);
            }
            object System.Collections.IEnumerator.Current
            {
                get { return this.Current; }
            }
            public bool MoveNext()
            {
                if (this.original.MoveNext())
                {
                    if (this.sortednodes != null)
                    {
                        // Example: sorted keys [a, c, e] and a current key c prefetch a and c,
                        // leaving offset at 2; a following key e prefetches only e.
                        Node node = this.original.Current;
                        // Sorted nodes with keys up to the current node's are prefetched in key
                        // order, ahead of the node's own read, each once, since offset only grows.
                        while (offset < this.sortednodes.Count)
                        {
                            Node sortedNode = this.sortednodes[offset];
                            if (BytesCompare.Compare(sortedNode.Key(), node.Key()) > 0)
                            {
                                break;
                            }
                            sortedNode.Prefetch(this.c);
                            offset++;
                        }
                    }
                    return true;
                }
                return false;
            }
        }
    }

    internal sealed partial class IteratorQSkipSet : IEnumerable<Node>
    {
        sealed partial class Enumerator : IEnumerator<Node>
        {
            /// <summary>
            /// Skipping runs eagerly in Init, so constructing this enumerator already advances the
            /// source past the skipped nodes; a negative take means no limit.
            /// </summary>
            public Enumerator(IEnumerator<Node> itor, long skip, long take)
            {
                this.original = itor;
                this.qtake = take;
                this.qskip = skip;
                this.Init();
            }
            public Node Current
            {
                get { return this.original.Current; }
            }

            public void Dispose()
            {
                this.original = IteratorAccessFinished.Close(this.original);
            }
            public bool MoveNext()
            {
                // Zero means the limit is used up or Init found the source too short, so the
                // source is not read again.
                if (take == 0)
                {
                    return false;
                }
                if (this.original.MoveNext())
                {
                    // A negative take is never decremented, so an unlimited walk never hits zero.
                    // Example: skip 2, take 3 over ten nodes yields the third, fourth and fifth,
                    // with take going 3, 2, 1, 0.
                    if (this.take >= 0)
                    {
                        this.take--;
                    }
                    return true;
                }
                return false;

            }
            object System.Collections.IEnumerator.Current
            {
                get { return this.Current; }
            }
            private void Init()
            {
                this.take = qtake;
                long skip = qskip;
                if (skip == 0 && take < 0)
                {
                    return;
                }
                while (skip > 0)
                {

                    // A source that ends while skipping forces take to 0, so every later MoveNext
                    // returns false at once.
                    if (!this.original.MoveNext())
                    {
                        this.take = 0;
                        return;
                    }
                    skip--;
                }
            }
        }
    }
    abstract partial class IteratorFinishSet<C, S, T> : IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerator<T> where C : class where S : class where T : class
    {
        public IteratorFinishSet()
        {
            // Each instance owns its frame stack; derived enumerators keep their traversal
            // position there and leave the yielded item in cache, which Current returns.
            this.stack = FastStack<S>.Create();
        }
        public T Current
        {
            get
            {
                return this.cache;
            }
        }
        public void Dispose()
        {
        }
        object System.Collections.IEnumerator.Current
        {
            get
            {
                return this.Current;
            }
        }
    }

    partial class TreeRange<T> where T : class
    {
        private sealed partial class Enumerator : IteratorFinishSet<TreeRange<T>.Enumerator.State, TreeRange<T>.Enumerator.Frame, T>
        {
            /// <summary>
            /// The root frame covers 1-based positions 1 to the page's Count, and Locate narrows it
            /// to the seek key. A root range left empty returns TreeEnumerable.Empty instead of an
            /// enumerator; otherwise the root frame is the only stack entry.
            /// </summary>
            public static IEnumerable<T> Create(PageTree<T> tree, Page<T> root, StopBound stop, SeekBound seek, bool ascending)
            {
                State state = new State() { Tree = tree, Ascending = ascending, Started = false, Seek = seek, Stop = stop };
                Enumerator enumerator = new Enumerator() { state = state };
                Frame frame = new Frame() { Page = root, Low = 1, High = root.Block.Count, Descended = false };
                enumerator.Locate(frame);
                if (frame.Low > frame.High)
                {
                    return TreeEnumerable<T>.Empty;
                }
                enumerator.stack.Push(frame);
                return new TreeEnumerable<T>(enumerator);
            }

            public override bool MoveNext()
            {
                // An empty stack means every frame is used up or atEnd cleared it, ending the walk
                // in either direction.
                if (this.stack.IsEmpty)
                {
                    return false;
                }
                if (this.state.Ascending)
                {
                    return MoveForward();
                }
                return MoveBackward();
            }

            /// <summary>
            /// Narrows a new frame to the seek key only until the walk has started; after that,
            /// each page entered is taken whole. A positive Search result is used as the matching
            /// position, and anything else as the complement of the insertion position.
            /// </summary>
            private void Locate(Frame frame)
            {
                if (this.state.Started)
                {
                    return;
                }
                Page<T> page = frame.Page;
                if (this.state.Ascending)
                {
                    // Ascending with a seek key moves Low to the match or insertion position, so
                    // ~pos = 3 skips positions 1 and 2. Started stays false until MoveForward
                    // yields an entry, so child pages entered before then are narrowed too.
                    if (this.state.Seek.Key != null)
                    {
                        int pos = page.Block.Search(this.state.Seek.Comparer, this.state.Seek.Key);
                        if (pos > 0)
                        {
                            frame.Low = (byte)pos;
                            return;
                        }
                        frame.Low = (byte)~pos;
                        return;
                    }
                    this.state.Started = true;
                    return;
                }
                // Descending, an exact match caps High there and starts the walk. A miss caps High
                // at the insertion position but leaves Started false, so MoveBackward skips that
                // entry yet still descends into its child. An insertion position past High leaves
                // High unchanged and starts at once.
                if (this.state.Seek.Key != null)
                {
                    int pos = page.Block.Search(this.state.Seek.Comparer, this.state.Seek.Key);
                    if (pos > 0)
                    {
                        frame.High = (byte)pos;
                        this.state.Started = true;
                        return;
                    }
                    byte high = (byte)~pos;
                    if (high > frame.High)
                    {
                        this.state.Started = true;
                        return;
                    }
                    frame.High = high;
                    return;
                }
                this.state.Started = true;
            }

            private bool MoveForward()
            {
                Frame frame = this.stack.Pop();
                // Goes down through Child(Low) until a page has no child there. The parent is
                // pushed back as Descended so its Low entry is yielded after the child's entries.
                // If Locate empties the child, the parent is popped again and yields its own
                // entry.
                while (!frame.Descended)
                {
                    long child = frame.Page.Block.Child(frame.Low);
                    if (child == 0)
                    {
                        break;
                    }
                    frame.Descended = true;
                    this.stack.Push(frame);
                    Page<T> page = this.state.Tree.GetPage(child);
                    frame = new Frame() { Page = page, Low = 1, High = page.Block.Count, Descended = false };
                    Locate(frame);
                    if (frame.Low > frame.High)
                    {
                        frame = this.stack.Pop();
                    }
                }
                // The stop bound applies only on its own page. A positive Position is inclusive,
                // so Position 3 still yields entry 3; a complemented Position is exclusive, so ~3
                // ends before entry 3.
                if (Page<T>.IsSame(frame.Page, this.state.Stop.Page))
                {
                    int end = this.state.Stop.Position;
                    if (end > 0)
                    {
                        if (end < frame.Low)
                        {
                            return false;
                        }
                    }
                    else if (~end <= frame.Low)
                    {
                        return false;
                    }
                }
                this.state.Started = true;
                this.cache = frame.Page.Block[frame.Low];
                // Clearing Descended makes the next visit to this frame descend into the child
                // before the following entry first. A frame with no entries left is not pushed
                // back.
                frame.Low++;
                frame.Descended = false;
                if (frame.Low <= frame.High)
                {
                    this.stack.Push(frame);
                }
                return true;
            }

            private bool MoveBackward()
            {
                Frame frame = this.stack.Pop();
                while (true)
                {
                    bool atEnd = false;
                    // Mirrors the stop check on High. A positive Position is the last entry
                    // yielded, so any lower High ends the walk. For a complemented Position, a
                    // lower High ends the walk, while an equal High yields that entry if started
                    // and then clears the stack.
                    if (Page<T>.IsSame(frame.Page, this.state.Stop.Page))
                    {
                        int end = this.state.Stop.Position;
                        if (end > 0)
                        {
                            if (end > frame.High)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            if (~end > frame.High)
                            {
                                return false;
                            }
                            if (~end == frame.High)
                            {
                                atEnd = true;
                            }
                        }
                    }
                    // Returning to a frame that already descended means its remaining entries are
                    // in range, so the walk counts as started.
                    if (frame.Descended)
                    {
                        this.state.Started = true;
                    }
                    // Before the start, the entry at High is not yielded but its child is still
                    // entered below; this is how a descending seek key falling between entries is
                    // handled.
                    bool found = false;
                    if (this.state.Started)
                    {
                        this.cache = frame.Page.Block[frame.High];
                        found = true;
                    }
                    if (atEnd)
                    {
                        this.stack.Clear();
                    }
                    else
                    {
                        // The parent is pushed before the child frame, so the child's entries,
                        // which precede the parent's High entry, are visited first. Lowering High
                        // makes the parent resume at the previous entry.
                        long child = frame.Page.Block.Child(frame.High);
                        frame.High--;
                        frame.Descended = true;
                        if (frame.High >= frame.Low)
                        {
                            this.stack.Push(frame);
                        }
                        if (child != 0)
                        {
                            Page<T> page = this.state.Tree.GetPage(child);
                            frame = new Frame() { Page = page, Low = 1, High = page.Block.Count, Descended = false };
                            Locate(frame);
                            if (frame.High >= frame.Low)
                            {
                                this.stack.Push(frame);
                            }
                        }
                    }
                    if (found)
                    {
                        return true;
                    }
                    // When nothing was yielded, the loop pops the next frame instead of returning,
                    // and it reports false only when the stack runs dry.
                    if (this.stack.IsEmpty)
                    {
                        break;
                    }
                    frame = this.stack.Pop();
                }
                return false;
            }

            internal sealed class State
            {
                public PageTree<T> Tree;
                public bool Ascending;
                /// <summary>
                /// Set once the first in-range entry is reached; until then, Locate narrows each
                /// new frame to the seek key.
                /// </summary>
                public bool Started;
                public StopBound Stop;
                public SeekBound Seek;
            }

            internal sealed class Frame
            {
                public Page<T> Page;
                /// <summary>
                /// Low and High hold the 1-based positions still to visit on the page; a frame with
                /// Low above High is empty and is never pushed.
                /// </summary>
                public byte Low;
                public byte High;
                /// <summary>
                /// Forward, this means the child before Low was walked and Low's entry comes next;
                /// backward, it means the frame was already worked on, which starts the walk.
                /// </summary>
                public bool Descended;
            }
        }
    }

    internal sealed partial class IteratorEntitySet<V> : IEnumerable<V> where V : class, new()
    {
        sealed partial class Enumerator : IEnumerator<V>
        {
            public Enumerator(IteratorEntitySet<V> set)
            {
                this.set = set;
                this.original = this.set.nodes.GetEnumerator();
            }
            public V Current
            {
                get { return this.curr; }
            }

            public void Dispose()
            {
                this.original = IteratorAccessFinished.Close(this.original);
            }

            public bool MoveNext()
            {
                // Each node becomes a V through the set's mapping and box only when reached, and
                // at the end curr is reset so Current is null, not the last entity.
                if (this.original.MoveNext())
                {
                    this.curr = this.original.Current.ToEntity<V>(this.set.mapping, this.set.box);
                    return true;
                }
                this.curr = default(V);
                return false;
            }

            object System.Collections.IEnumerator.Current
            {
                get { return this.Current; }
            }
        }
    }
}
