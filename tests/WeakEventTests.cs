/*
 * Tests WeakEvent and WeakEvent<T> with Listener instances that record what each raise hands them.
 * The cases cover raising and removal, removal by a handler during a raise, and delivery of each
 * argument. They also cover collection of a subscriber that only the event refers to, skipping by
 * the static isTargetValidExternal filter, and a handler that throws. The last cases are a target
 * that compares equal to null and how Add and Remove match a handler by method and instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Xunit;

namespace Core.WeakEvents.Tests
{
	public class WeakEventTests
	{
		/// <summary>
		/// The parameterless Receive records "raised" and the one-argument Receive records its
		/// argument; a method group picks whichever overload fits the event's delegate type.
		/// </summary>
		private class Listener
		{
			public readonly List<object> received = new List<object>();

			public void Receive()
			{
				received.Add("raised");
			}

			public void Receive(object arg)
			{
				received.Add(arg);
			}

			public void Throw()
			{
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Compares equal to null once destroyed, as a destroyed engine object does
		/// </summary>
		private class DestroyableListener : Listener
		{
			public bool destroyed;

			public override bool Equals(object obj)
			{
				// Against null this reports the destroyed flag; against anything else it uses
				// reference identity.
				return obj == null ? destroyed : ReferenceEquals(this, obj);
			}

			public override int GetHashCode()
			{
				return base.GetHashCode();
			}
		}

		/// <summary>
		/// The argument type of the filter test alone, since the filter is static for each delegate type
		/// </summary>
		private class FilterArg
		{
		}

		/// <summary>
		/// Read by the one test that subscribes StaticReceive
		/// </summary>
		private static int staticCalls;

		private static void StaticReceive()
		{
			staticCalls++;
		}

		/// <summary>
		/// Keeping this call out of the test method keeps the listener reference out of that
		/// method's frame, so nothing but the event refers to it after return.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static WeakReference SubscribeShortLived(WeakEvent weakEvent)
		{
			var listener = new Listener();

			weakEvent.Add(listener.Receive, false);

			return new WeakReference(listener);
		}

		[Fact]
		public void RaiseRunsInstanceAndStaticHandlersUntilRemoved()
		{
			var weakEvent = new WeakEvent();
			var first = new Listener();
			var second = new Listener();

			weakEvent.Add(first.Receive, false);
			weakEvent.Add(second.Receive, false);
			weakEvent.Add(StaticReceive, false);
			weakEvent.Raise();
			weakEvent.Remove(second.Receive);
			weakEvent.Raise();

			Assert.Equal(2, first.received.Count);
			Assert.Single(second.received);
			// The static handler ran on both raises because removing second.Receive leaves it in
			// place.
			Assert.Equal(2, staticCalls);

			// a handler that removes earlier subscribers while the event is raised
			var changing = new WeakEvent();
			var kept = new Listener();
			var removed = new Listener();
			var removerRuns = 0;
			// The asserts hold only if this runs before first and removed, which were added
			// earlier, and if a subscriber removed mid-raise is then skipped.
			WeakEvent.EventDelegate remover = () =>
			{
				removerRuns++;
				changing.Remove(first.Receive);
				changing.Remove(removed.Receive);
			};

			changing.Add(kept.Receive, false);
			changing.Add(first.Receive, false);
			changing.Add(removed.Receive, false);
			changing.Add(remover, false);
			changing.Raise();
			// The lambda's closure is referred to only by this local, so it is kept alive until
			// the raise has finished.
			GC.KeepAlive(remover);

			Assert.Equal(1, removerRuns);
			Assert.Equal(2, first.received.Count);
			Assert.Empty(removed.received);
			Assert.Single(kept.received);
		}

		[Fact]
		public void RaiseHandsEachArgumentToEveryHandler()
		{
			var weakEvent = new WeakEvent<string>();
			var first = new Listener();
			var second = new Listener();

			weakEvent.Add(first.Receive, false);
			weakEvent.Add(second.Receive, false);
			weakEvent.Raise("a");
			weakEvent.Raise("b");

			Assert.Equal(new object[] { "a", "b" }, first.received);
			Assert.Equal(new object[] { "a", "b" }, second.received);
		}

		[Fact]
		public void SubscriberOnlyTheEventRefersToIsCollected()
		{
			var weakEvent = new WeakEvent();
			var live = new Listener();

			weakEvent.Add(live.Receive, false);
			var shortLived = SubscribeShortLived(weakEvent);
			// Collecting, running finalizers and collecting again gives the short-lived listener
			// every chance to be reclaimed before the raise.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
			weakEvent.Raise();

			Assert.False(shortLived.IsAlive);
			Assert.Single(live.received);
		}

		[Fact]
		public void TargetRejectedByFilterIsSkippedButStaysSubscribed()
		{
			var weakEvent = new WeakEvent<FilterArg>();
			var rejected = new Listener();
			var accepted = new Listener();

			weakEvent.Add(rejected.Receive, false);
			weakEvent.Add(accepted.Receive, false);

			try
			{
				// Only WeakEvent<FilterArg> sees this filter; returning false for rejected skips
				// it without unsubscribing it.
				WeakEvent<FilterArg>.isTargetValidExternal = target => target != rejected;
				weakEvent.Raise(new FilterArg());

				Assert.Empty(rejected.received);
				Assert.Single(accepted.received);

				WeakEvent<FilterArg>.isTargetValidExternal = null;
				weakEvent.Raise(new FilterArg());

				Assert.Single(rejected.received);
				Assert.Equal(2, accepted.received.Count);
			}
			finally
			{
				// The static filter outlives the test, so it is cleared here even when an assert
				// throws.
				WeakEvent<FilterArg>.isTargetValidExternal = null;
			}
		}

		[Fact]
		public void HandlerThatThrowsDoesNotStopTheOthers()
		{
			var weakEvent = new WeakEvent();
			var before = new Listener();
			var thrower = new Listener();
			var after = new Listener();

			weakEvent.Add(before.Receive, false);
			weakEvent.Add(thrower.Throw, false);
			weakEvent.Add(after.Receive, false);
			weakEvent.Raise();

			// The thrower sits between the two, so after receiving proves the raise went on past
			// the exception.
			Assert.Single(before.received);
			Assert.Single(after.received);
		}

		[Fact]
		public void TargetThatComparesEqualToNullIsSkippedAndDropped()
		{
			var weakEvent = new WeakEvent();
			var listener = new DestroyableListener { destroyed = true };

			weakEvent.Add(listener.Receive, false);
			weakEvent.Raise();
			// The first raise saw the target as null and dropped it, so restoring the flag does
			// not bring the handler back.
			listener.destroyed = false;
			weakEvent.Raise();

			Assert.Empty(listener.received);
		}

		[Fact]
		public void AddAndRemoveMatchTheSameMethodOnTheSameInstance()
		{
			var weakEvent = new WeakEvent();
			var once = new Listener();
			var twice = new Listener();

			weakEvent.Add(once.Receive, true);
			weakEvent.Add(once.Receive, true);
			weakEvent.Add(twice.Receive, false);
			weakEvent.Add(twice.Receive, false);
			// Same instance but another method, then the same method on another instance: neither
			// removal matches, so nothing is removed.
			weakEvent.Remove(once.Throw);
			weakEvent.Remove(new Listener().Receive);
			weakEvent.Raise();

			// Adding with true twice kept a single entry, while adding with false twice kept two.
			Assert.Single(once.received);
			Assert.Equal(2, twice.received.Count);

			weakEvent.Remove(once.Receive);
			weakEvent.Raise();

			Assert.Single(once.received);
			// Only once.Receive was removed; both entries for twice ran again, taking it from 2 to
			// 4.
			Assert.Equal(4, twice.received.Count);
		}
	}
}
