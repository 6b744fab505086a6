// Stand-in for UniRx's operators, Subject, Unit and AddTo, written over System.Reactive. The game sees
// only these names: System.Reactive stays a compile-private reference of the stubs.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace UniRx
{
    public struct Unit : IEquatable<Unit>
    {
        public static readonly Unit Default = new Unit();

        public bool Equals(Unit other) => true;
        public override bool Equals(object obj) => obj is Unit;
        public override int GetHashCode() => 0;
        public override string ToString() => "()";
    }

    public class Subject<T> : IObserver<T>, IObservable<T>, IDisposable
    {
        private readonly System.Reactive.Subjects.Subject<T> inner = new System.Reactive.Subjects.Subject<T>();

        public void OnNext(T value) => inner.OnNext(value);
        public void OnError(Exception error) => inner.OnError(error);
        public void OnCompleted() => inner.OnCompleted();
        public IDisposable Subscribe(IObserver<T> observer) => inner.Subscribe(observer);
        public void Dispose() => inner.Dispose();
    }

    public static class Observable
    {
        /// <summary>
        /// Sends the latest value of every source, in source order, whenever one of them sends;
        /// the first list comes once each source has sent.
        /// </summary>
        public static IObservable<IList<T>> CombineLatest<T>(params IObservable<T>[] sources)
        {
            return System.Reactive.Linq.Observable.CombineLatest(sources);
        }

        public static IObservable<TResult> Select<T, TResult>(this IObservable<T> source, Func<T, TResult> selector)
        {
            return System.Reactive.Linq.Observable.Select(source, selector);
        }

        public static IObservable<T> Where<T>(this IObservable<T> source, Func<T, bool> predicate)
        {
            return System.Reactive.Linq.Observable.Where(source, predicate);
        }

        public static ReactiveProperty<T> ToReactiveProperty<T>(this IObservable<T> source)
        {
            var property = new ReactiveProperty<T>();
            System.ObservableExtensions.Subscribe(source, v => property.Value = v);
            return property;
        }

        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext)
        {
            return System.ObservableExtensions.Subscribe(source, onNext);
        }

        public static IObservable<Unit> AsObservable(this UnityEvent unityEvent)
        {
            return System.Reactive.Linq.Observable.Create<Unit>(observer =>
            {
                UnityAction handler = () => observer.OnNext(Unit.Default);
                unityEvent.AddListener(handler);
                return System.Reactive.Disposables.Disposable.Create(() => unityEvent.RemoveListener(handler));
            });
        }
    }

    public static class DisposableExtensions
    {
        /// <summary>Subscriptions of objects that were inactive, and so may never get OnDestroy.</summary>
        private static readonly List<KeyValuePair<Component, IDisposable>> inactive = new List<KeyValuePair<Component, IDisposable>>();

        static DisposableExtensions()
        {
            Host.Resetting += Sweep;
        }

        /// <summary>
        /// Disposes the subscription when the component's GameObject is destroyed (for an object
        /// that never became active: at the next AddTo or host reset after it is destroyed).
        /// </summary>
        public static T AddTo<T>(this T disposable, Component component) where T : IDisposable
        {
            Sweep();
            var trigger = component.GetComponent<DisposeOnDestroy>() ?? component.gameObject.AddComponent<DisposeOnDestroy>();
            trigger.disposables.Add(disposable);
            if (!component.gameObject.activeInHierarchy)
            {
                inactive.Add(new KeyValuePair<Component, IDisposable>(component, disposable));
            }
            return disposable;
        }

        private static void Sweep()
        {
            foreach (var pair in inactive.FindAll(p => !p.Key))
            {
                pair.Value.Dispose();
                inactive.Remove(pair);
            }
        }
    }

    internal class DisposeOnDestroy : MonoBehaviour
    {
        internal readonly List<IDisposable> disposables = new List<IDisposable>();

        private void OnDestroy()
        {
            disposables.ForEach(d => d.Dispose());
            disposables.Clear();
        }
    }
}
