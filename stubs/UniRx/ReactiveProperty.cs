// Stand-in for UniRx's reactive properties: a value that tells its subscribers of every change, and
// each new subscriber of the current value first. Hands on to System.Reactive's BehaviorSubject.
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;

namespace UniRx
{
    public interface IReadOnlyReactiveProperty<T> : IObservable<T>
    {
        T Value { get; }
    }

    public class ReactiveProperty<T> : IReadOnlyReactiveProperty<T>
    {
        private readonly BehaviorSubject<T> subject;

        public ReactiveProperty() : this(default(T))
        {
        }

        public ReactiveProperty(T initialValue)
        {
            subject = new BehaviorSubject<T>(initialValue);
        }

        public T Value
        {
            get => subject.Value;
            set
            {
                // An equal value is not passed on.
                if (!EqualityComparer<T>.Default.Equals(subject.Value, value))
                {
                    subject.OnNext(value);
                }
            }
        }

        public void SetValueAndForceNotify(T value)
        {
            subject.OnNext(value);
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            return subject.Subscribe(observer);
        }
    }

    /// <summary>
    /// This class and its siblings are not marked Serializable, and they keep their value in a
    /// BehaviorSubject, so Unity neither saves them nor shows them in the inspector. UniRx's
    /// versions are serializable fields.
    /// </summary>
    public class IntReactiveProperty : ReactiveProperty<int>
    {
        public IntReactiveProperty() { }
        public IntReactiveProperty(int initialValue) : base(initialValue) { }
    }

    public class BoolReactiveProperty : ReactiveProperty<bool>
    {
        public BoolReactiveProperty() { }
        public BoolReactiveProperty(bool initialValue) : base(initialValue) { }
    }

    public class FloatReactiveProperty : ReactiveProperty<float>
    {
        public FloatReactiveProperty() { }
        public FloatReactiveProperty(float initialValue) : base(initialValue) { }
    }

    public class StringReactiveProperty : ReactiveProperty<string>
    {
        public StringReactiveProperty() { }
        public StringReactiveProperty(string initialValue) : base(initialValue) { }
    }
}
