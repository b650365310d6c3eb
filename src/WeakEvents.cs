using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace Core.WeakEvents
{
	/// <summary>
	/// Base class for all weak events. Provides core functionality
	/// for managing event subscribers and invoking event handlers.
	/// </summary>
	/// <typeparam name="EventDelegate">
	/// The type of delegate that defines the event handler signature.
	/// Must derive from System.Delegate.
	/// </typeparam>
	public abstract class WeakEventBase<EventDelegate> where EventDelegate : Delegate
	{
		/// <summary>
		/// List of event subscribers, maintaining weak references to prevent memory leaks
		/// </summary>
		protected readonly List<EventEntry> eventEntries = new List<EventEntry>();

		/// <summary>
		/// Immutable structure representing a single event subscriber
		/// </summary>
		protected readonly struct EventEntry
		{
			/// <summary>
			/// Reference to the target object, null for static methods
			/// </summary>
			public readonly WeakReference targetReference;

			/// <summary>
			/// Method information for the event handler
			/// </summary>
			public readonly MethodInfo targetMethod;

			/// <summary>
			/// Initializes a new event entry with the specified target and method
			/// </summary>
			/// <param name="targetMethod">The method reference for the event handler</param>
			/// <param name="targetReference">The weak reference to the target object, null for static methods</param>
			public EventEntry(MethodInfo targetMethod, WeakReference targetReference)
			{
				this.targetMethod = targetMethod;
				this.targetReference = targetReference;
			}

			/// <summary>
			/// Determines if this event entry matches a given delegate
			/// </summary>
			/// <param name="d">The delegate to compare against</param>
			/// <returns>True if the entry matches the delegate's target and method</returns>
			public bool IsSame(Delegate d)
			{
				// Matches only the same method with the same target instance by reference, or when
				// both are static. Once the target is collected, the entry no longer matches.
				return d.Method == targetMethod && (d.Target != null && targetReference != null && d.Target == targetReference.Target || d.Target == null && targetReference == null);
			}
		}

		/// <summary>
		/// Optional external validation function for event targets
		/// </summary>
		public static Func<object, bool> isTargetValidExternal;

		/// <summary>
		/// Checks if a target object is valid for event invocation
		/// </summary>
		/// <param name="target">The target object to validate</param>
		/// <returns>False if the target fails external validation, true otherwise</returns>
		public static bool IsTargetValid(object target)
		{
			// no external validation means every target is valid
			return isTargetValidExternal?.Invoke(target) ?? true;
		}

		/// <summary>
		/// Checks if a weak reference is still alive
		/// </summary>
		/// <param name="weakReference">The weak reference to check</param>
		/// <returns>True if the reference is alive and not null</returns>
		protected static bool IsWeakReferenceAlive(WeakReference weakReference)
		{
			if (!weakReference.IsAlive)
			{
				return false;
			}
			
			var target = weakReference.Target;

			// Comparing through Equals lets a type report itself as null while still referenced,
			// as destroyed Unity objects do.
			return target != null && !target.Equals(null);
		}

		/// <summary>
		/// Removes all event entries that reference dead objects
		/// </summary>
		protected void RemoveDeadEntries()
		{
			// Entries with no reference are static handlers, so they are never removed here.
			eventEntries.RemoveAll(ee => ee.targetReference is { } && IsWeakReferenceAlive(ee.targetReference) == false);
		}

		/// <summary>
		/// Subscribes a handler, holding its target only through a weak reference
		/// </summary>
		/// <param name="handler">The event handler to subscribe</param>
		/// <param name="preventDuplicates">If true, a handler that is already subscribed is not added again</param>
		public void Add(EventDelegate handler, bool preventDuplicates)
		{
			if (preventDuplicates && eventEntries.Exists(ee => ee.IsSame(handler)))
			{
				return;
			}

			// A static handler has no target, so its entry gets no reference.
			var targetReference = handler.Target != null ? new WeakReference(handler.Target) : null;

			eventEntries.Add(new EventEntry(handler.Method, targetReference));
		}

		/// <summary>
		/// Unsubscribes one entry that matches the handler; a handler that is not subscribed is ignored
		/// </summary>
		/// <param name="handler">The event handler to unsubscribe</param>
		public void Remove(EventDelegate handler)
		{
			var index = eventEntries.FindIndex(ee => ee.IsSame(handler));

			if (index >= 0)
			{
				eventEntries.RemoveAt(index);
			}
		}

		/// <summary>
		/// Raises the event, invoking all registered handlers with the specified parameters
		/// </summary>
		/// <param name="parameters">The parameters to pass to the event handlers</param>
		protected void Raise(object[] parameters)
		{
			// Dead entries are purged in one pass after the loop.
			var removeDeadEntries = false;
			
			// go backwards over a copy so any order of either raise or subscription changes is safe
			var entries = eventEntries.ToArray();

			for (var i = entries.Length - 1; i >= 0; --i)
			{
				var entry = entries[i];

				// an entry that a handler removed during this raise is not invoked
				if (eventEntries.Contains(entry) == false)
				{
					continue;
				}
					
				// An exception from one handler is swallowed so the remaining handlers still run.
				try
				{
					var targetReference = entry.targetReference;

					// A null reference marks a static handler, which is invoked without a target.
					if (targetReference == null)
					{
						entry.targetMethod.Invoke(null, parameters);
						
						continue;
					}
				
					// if the reference is no longer alive, mark this entry as dead and skip it
					if (!IsWeakReferenceAlive(targetReference))
					{
						// Collected targets are skipped now and purged in one pass after the loop.
						removeDeadEntries = true;
						
						continue;
					}

					// if the target object is not valid, skip it
					if (IsTargetValid(targetReference.Target) == false)
					{
						// Targets failing the external check are skipped but stay subscribed, so
						// they run again once the check passes.
						continue;
					}

					// invoke the event handler
					entry.targetMethod.Invoke(targetReference.Target, parameters);
				}
				catch (Exception)
				{
				}
			}

			// remove any dead entries if found
			if (removeDeadEntries)
			{
				RemoveDeadEntries();
			}
		}
	}

	/// <summary>
	/// A parameterless weak event implementation that uses weak references to prevent memory leaks.
	/// </summary>
	public sealed class WeakEvent : WeakEventBase<WeakEvent.EventDelegate>
	{
		/// <summary>
		/// Represents the method signature for weak event handlers.
		/// No parameters are passed to these handlers.
		/// </summary>
		public delegate void EventDelegate();

		/// <summary>
		/// Raises the event and invokes all registered handlers without any parameters.
		/// </summary>
		public void Raise()
		{
			// Array.Empty avoids an allocation on every raise for the parameterless signature.
			Raise(Array.Empty<object>());
		}
	}

	/// <summary>
	/// A single-parameter weak event implementation that uses weak references to prevent memory leaks.
	/// </summary>
	/// <typeparam name="TArg">
	/// The type of argument that will be passed to event handlers.
	/// </typeparam>
	public sealed class WeakEvent<TArg> : WeakEventBase<WeakEvent<TArg>.EventDelegate>
	{
		/// <summary>
		/// Represents the method signature for weak event handlers.
		/// Takes a single argument of type TArg.
		/// </summary>
		/// <param name="arg">The argument passed to the event handlers.</param>
		public delegate void EventDelegate(TArg arg);

		/// <summary>
		/// Raises the event and invokes all registered handlers with the specified argument.
		/// </summary>
		/// <param name="arg">The argument to pass to all event handlers.</param>
		public void Raise(TArg arg)
		{
			// One array, with value-type arguments boxed, is shared by every handler in this
			// raise.
			Raise(new object[] { arg });
		}
	}
}
