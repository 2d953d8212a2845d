/*
 * Exercises three kinds of weak event whose handlers are registered under an owner object: a plain
 * WeakEvent, a ConditionalWeakEvent that the caller invokes through its own callback, and a
 * KeyedWeakEvent holding one event per string key. Each test records handler calls as strings in a
 * list and compares the whole list at the end, so the order of entries pins down which handlers
 * ran on each invocation and in what order.
 */
using Veltedor.Modules.Eventing;
using Veltedor.Modules.Utilities;

namespace Veltedor.Tests;

internal class Order
{
    public int Number;
}

public class EventTests
{
    [Fact]
    public void WeakEventInvokesEveryHandlerUntilItsOwnerIsRemoved()
    {
        var calls = new List<string>();
        var first = new object();
        var second = new object();
        IWeakEvent<Action<int, string>> weakEvent = new WeakEvent<Action<int, string>>();
        Action<int, string> record = (number, text) => calls.Add($"first {number} {text}");
        weakEvent.Add(first, record);
        // The owner first now has two handlers; the expected list shows both running in the order
        // added, before the handler of second.
        weakEvent.Add(first, (number, _) => calls.Add($"again {number}"));
        weakEvent.Add(second, (_, text) => calls.Add($"second {text}"));

        weakEvent.Invoke(1, "a");
        // Removing one delegate leaves first's other handler in place, so invoking with 2 yields
        // "again 2" and "second b".
        Assert.True(weakEvent.Remove(first, record));
        weakEvent.Invoke(2, "b");
        // Removing by owner drops all of first's remaining handlers and returns true; the repeat
        // finds nothing and returns false, so invoking with 3 reaches only second.
        Assert.True(weakEvent.Remove(first));
        Assert.False(weakEvent.Remove(first));
        weakEvent.Invoke(3, "c");
        // After Clear no owner is left, so invoking with 4 adds nothing to the list.
        weakEvent.Clear();
        weakEvent.Invoke(4, "d");

        Assert.Equal(["first 1 a", "again 1", "second a", "again 2", "second b", "second c"], calls);

        // A delegate over a non-public type of the caller's own assembly is invoked too.
        var orders = new WeakEvent<Action<Order>>();
        var handled = new WeakEvent<EventHandler<Order>>();
        orders.Add(first, order => calls.Add($"order {order.Number}"));
        handled.Add(first, (_, order) => calls.Add($"handled {order.Number}"));
        orders.Invoke(new Order { Number = 5 });
        handled.Invoke(this, new Order { Number = 6 });
        Assert.Equal(["order 5", "handled 6"], calls[^2..]);

        // A handler may add another for its own owner while the event is being invoked.
        var growing = new WeakEvent<Action>();
        // Only the last entry is checked, so this shows that a handler added during the first
        // Invoke has run by the second, not whether it ran during the call that added it.
        growing.Add(first, () => growing.Add(first, () => calls.Add("added")));
        growing.Invoke();
        growing.Invoke();
        Assert.Equal("added", calls[^1]);
    }

    [Fact]
    public void ConditionalWeakEventHandlerMayRemoveItselfWhileInvoked()
    {
        var calls = new List<string>();
        var owner = new object();
        var conditional = new ConditionalWeakEvent<Action>();
        // The delegate starts as null so the lambda assigned next can refer to itself when
        // removing itself.
        Action once = null!;
        once = () =>
        {
            calls.Add("once");
            conditional.Remove(owner, once);
        };
        conditional.Add(owner, once);
        conditional.Add(owner, () => calls.Add("always"));

        // The first call runs both handlers even though once removes itself partway through; the
        // second call reaches only always.
        conditional.Invoke(handler => handler());
        conditional.Invoke(handler => handler());

        Assert.Equal(["once", "always", "always"], calls);
    }

    [Fact]
    public void KeyedWeakEventInvokesTheHandlersOfOneKey()
    {
        var calls = new List<string>();
        var owner = new object();
        IKeyedWeakEvent<string, Func<int, int>> events = new KeyedWeakEvent<string, Func<int, int>>();
        events.Add("double", owner, value => { calls.Add($"double {value}"); return value * 2; });
        events.Add("square", owner, value => { calls.Add($"square {value}"); return value * value; });

        // A key with no handlers gives null rather than throwing.
        Assert.Null(events["missing"]);
        events["double"]!(3);
        events["square"]!(4);
        Assert.True(events.TryGetEvent("double", out var doubled));
        Assert.Single(doubled);

        // Removing by owner clears that owner across every key: the "double" delegate is still
        // returned but reaches no handler, and "square" is already gone, hence the false below.
        Assert.True(events.Remove(owner));
        events["double"]!(5);
        Assert.False(events.Remove("square", owner));

        Assert.Equal(["double 3", "square 4"], calls);
    }
}
