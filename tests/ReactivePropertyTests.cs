/*
 * Checks both events of ReactiveProperty by having Listener instances append "name value" to a
 * shared log and comparing that log after a run of assignments. The tests expect three things. A
 * new OnValueChanged subscriber gets the current value at once. An equal repeat assignment reaches
 * only OnEveryValueChanged, which runs before OnValueChanged. Strings are compared by value.
 */
using System.Collections.Generic;
using Xunit;

namespace Core.WeakEvents.Tests
{
	public class ReactivePropertyTests
	{
		private class Listener<T>
		{
			private readonly string _name;

			private readonly List<string> _log;

			public Listener(string name, List<string> log)
			{
				_name = name;
				_log = log;
			}

			public void Receive(T value)
			{
				_log.Add($"{_name} {value}");
			}
		}

		[Fact]
		public void OnValueChangedGetsCurrentValueThenOnlyChangesUntilRemoved()
		{
			var property = new ReactiveProperty<int>(1);
			var log = new List<string>();
			var listener = new Listener<int>("changed", log);

			property.OnValueChanged += listener.Receive;
			property.Value = 2;
			property.Value = 2;
			property.OnValueChanged -= listener.Receive;
			property.Value = 3;

			// The 1 comes from subscribing and the 2 from the first assignment; the repeated 2 and
			// the 3 set after removal add nothing.
			Assert.Equal(new[] { "changed 1", "changed 2" }, log);
		}

		[Fact]
		public void OnEveryValueChangedFiresOnEveryAssignmentBeforeOnValueChanged()
		{
			var property = new ReactiveProperty<int>(1);
			var log = new List<string>();
			var every = new Listener<int>("every", log);
			var changed = new Listener<int>("changed", log);

			property.OnEveryValueChanged += every.Receive;
			property.OnValueChanged += changed.Receive;
			property.Value = 2;
			property.Value = 2;

			// Both subscriptions first deliver the current 1, and the repeated 2 reaches only the
			// every listener.
			Assert.Equal(new[] { "every 1", "changed 1", "every 2", "changed 2", "every 2" }, log);
		}

		[Fact]
		public void StringValuesCompareWithEquals()
		{
			var property = new ReactiveProperty<string>(null);
			var log = new List<string>();
			var listener = new Listener<string>("changed", log);

			property.OnValueChanged += listener.Receive;
			property.Value = null;
			property.Value = new string('a', 2);
			property.Value = new string('a', 2);

			// Null formats as an empty string, hence "changed " with a trailing space; the second
			// new string is a distinct instance with equal contents, so it is not logged again.
			Assert.Equal(new[] { "changed ", "changed aa" }, log);
		}
	}
}
