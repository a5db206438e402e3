// The read-only wrappers the compiler emits for collection expressions, which the decompiled
// files name: a read-only view over a list, and one over an array.
using System.Collections.ObjectModel;

internal sealed class ReadOnlyListView<T>(List<T> list) : ReadOnlyCollection<T>(list);

internal sealed class ReadOnlyArray<T>(T[] items) : ReadOnlyCollection<T>(items);

internal sealed class SingleItemList<T>(T item) : ReadOnlyCollection<T>([item]);

internal sealed class SingleItemSequence<T>(T item) : ReadOnlyCollection<T>([item]);
