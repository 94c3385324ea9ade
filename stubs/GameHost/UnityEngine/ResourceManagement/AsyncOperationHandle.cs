// Stand-in for UnityEngine.ResourceManagement's operation handles: a load that has already finished, holding its result.
using System;
using System.Collections;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None = 0,
        Succeeded = 1,
    }

    // What a handle points at: one load and its result; released handles stop being valid.
    internal sealed class AssetOperation
    {
        internal object result;
        internal string debugName;
        internal AsyncOperationStatus status;
        internal bool released;
    }

    public partial struct AsyncOperationHandle : IEnumerator, IEquatable<AsyncOperationHandle>
    {
        internal readonly AssetOperation operation;

        internal AsyncOperationHandle(AssetOperation operation) => this.operation = operation;

        public bool IsValid() => operation != null && !operation.released;

        public bool IsDone => IsValid() && operation.status != AsyncOperationStatus.None;

        public AsyncOperationStatus Status => IsValid() ? operation.status : AsyncOperationStatus.None;

        public string DebugName => IsValid() ? operation.debugName : "InvalidHandle";

        public bool Equals(AsyncOperationHandle other) => ReferenceEquals(operation, other.operation);

        public override bool Equals(object obj) => obj is AsyncOperationHandle other && Equals(other);

        public override int GetHashCode() => operation?.GetHashCode() ?? 0;

        // Yielded from a coroutine, the handle waits until the load is done (it always is).
        object IEnumerator.Current => null;

        bool IEnumerator.MoveNext() => IsValid() && !IsDone;

        void IEnumerator.Reset() { }
    }

    public partial struct AsyncOperationHandle<TObject> : IEnumerator, IEquatable<AsyncOperationHandle<TObject>>
    {
        internal readonly AssetOperation operation;

        internal AsyncOperationHandle(AssetOperation operation) => this.operation = operation;

        public bool IsValid() => operation != null && !operation.released;

        public AsyncOperationStatus Status => IsValid() ? operation.status : AsyncOperationStatus.None;

        /// <summary>
        /// An invalid handle, or a result that is not a TObject, gives default here; Addressables
        /// throws on an invalid handle.
        /// </summary>
        public TObject Result => IsValid() && operation.result is TObject result ? result : default;

        /// <summary>
        /// This returns at once with whatever Result holds and never waits; Addressables blocks
        /// until the load has finished.
        /// </summary>
        public TObject WaitForCompletion() => Result;

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) => new AsyncOperationHandle(handle.operation);

        public bool Equals(AsyncOperationHandle<TObject> other) => ReferenceEquals(operation, other.operation);

        public override bool Equals(object obj) => obj is AsyncOperationHandle<TObject> other && Equals(other);

        public override int GetHashCode() => operation?.GetHashCode() ?? 0;

        object IEnumerator.Current => null;

        bool IEnumerator.MoveNext() => IsValid() && operation.status == AsyncOperationStatus.None;

        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    // A namespace exists for other assemblies only through a type in it.
    internal static class NamespaceShell { }
}
