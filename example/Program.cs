/*
 * Subscribes printing Listener instances to a WeakEvent<string>, raises it before and after
 * removing one of them, then watches a ReactiveProperty<int> through both of its events while the
 * same value is assigned twice.
 */
using System;
using Core.WeakEvents;

var onMessage = new WeakEvent<string>();
var first = new Listener<string>("first");
var second = new Listener<string>("second");

onMessage.Add(first.Receive, false);
onMessage.Add(second.Receive, false);
onMessage.Raise("hello");
onMessage.Raise("world");

onMessage.Remove(second.Receive);
onMessage.Raise("after second is removed");

var count = new ReactiveProperty<int>(1);
var changed = new Listener<int>("OnValueChanged");
var assigned = new Listener<int>("OnEveryValueChanged");

count.OnValueChanged += changed.Receive;
count.OnEveryValueChanged += assigned.Receive;
count.Value = 2;
// This repeats the value, so, as the tests expect, only the OnEveryValueChanged listener prints
// it.
count.Value = 2;

/// <summary>
/// Prints every value that it receives, under its own name
/// </summary>
internal class Listener<T>
{
	private readonly string _name;

	public Listener(string name)
	{
		_name = name;
	}

	public void Receive(T value)
	{
		Console.WriteLine($"{_name} received {value}");
	}
}
