/*
 * Wraps a value and notifies subscribers held weakly: every assignment raises OnEveryValueChanged,
 * and OnValueChanged is raised only when Equals finds the new value different.
 */
namespace Core.WeakEvents
{
	public class ReactiveProperty<T>
	{
		public event WeakEvent<T>.EventDelegate OnValueChanged
		{
			add
			{
				_onValueChanged.Add(value, true);
				
				// A handler that is already subscribed is not added again, but it is still called
				// here with the current value.
				value.Invoke(Value);
			}
			remove
			{
				_onValueChanged.Remove(value);
			}
		}
		
		public event WeakEvent<T>.EventDelegate OnEveryValueChanged
		{
			add
			{
				_onEveryValueChanged.Add(value, true);
				
				value.Invoke(Value);
			}
			remove
			{
				_onEveryValueChanged.Remove(value);
			}
		}

		private readonly WeakEvent<T> _onValueChanged = new WeakEvent<T>();
		
		private readonly WeakEvent<T> _onEveryValueChanged = new WeakEvent<T>();
		
		public T Value
		{
			get => _value;
			set
			{
				var changed = Equals(value, _value) == false;
				
				_value = value;
				
				_onEveryValueChanged.Raise(_value);
				
				if (changed)
				{
					_onValueChanged.Raise(_value);
				}
			}
		}

		private T _value;
		
		public ReactiveProperty(T value)
		{
			_value = value;
		}
	}
}
