using System.Collections.Generic;
using Xunit;

namespace Core.WeakEvents.Tests
{
	public class WeakEventTests
	{
		private class Listener
		{
			public readonly List<string> received = new List<string>();

			public void Receive()
			{
				received.Add("raised");
			}
		}

		[Fact]
		public void RaiseRunsSubscribedHandler()
		{
			var weakEvent = new WeakEvent();
			var listener = new Listener();

			weakEvent.Add(listener.Receive, false);
			weakEvent.Raise();

			Assert.Equal(new[] { "raised" }, listener.received);
		}
	}
}
