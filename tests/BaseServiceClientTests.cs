/*
 * Exercises TryCall, Call, CallAsync, Close and call logging on a CloudClient aimed at a port with
 * no listener; every test delegate either throws or only uses the local client object, so no
 * service is needed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Threading;
using Dratavo.CloudServices.Client;
using Dratavo.CloudServices.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dratavo.CloudServices.Client.Tests
{
	/// <summary>
	/// The rules of TryCall, Call and CallAsync, with no service listening.
	/// </summary>
	public class BaseServiceClientTests
	{
		private readonly CloudClient _client = new CloudClient { Address = "https://localhost:1/" };

		[Theory]
		[InlineData(typeof(SecurityNegotiationException), ServiceResultStatus.Security, 3)]
		[InlineData(typeof(EndpointNotFoundException), ServiceResultStatus.Communication, 3)]
		[InlineData(typeof(CommunicationException), ServiceResultStatus.Communication, 1)]
		[InlineData(typeof(InvalidOperationException), ServiceResultStatus.Exception, 1)]
		public void TryCallRunsAsTheExceptionAllows(Type type, ServiceResultStatus status, int runs)
		{
			Exception thrown = (Exception)Activator.CreateInstance(type, "failed");
			int count = 0;
			// With a limit of 3, the security and endpoint-not-found exceptions run all three
			// times, while a plain CommunicationException or an InvalidOperationException stops
			// after one run, although EndpointNotFoundException derives from
			// CommunicationException.
			ServiceResult<string> result = _client.TryCall<string>(c => { count++; throw thrown; }, null, 3);
			Assert.Equal(status, result.Status);
			Assert.Same(thrown, result.Exception);
			Assert.Equal(runs, count);
		}

		[Fact]
		public void TryCallWithNoAttemptsNeverRuns()
		{
			// With a limit of 0 the delegate never runs, so the result is Exception with no
			// exception attached.
			ServiceResult<string> result = _client.TryCall<string>(c => throw new InvalidOperationException(), null, 0);
			Assert.Equal(ServiceResultStatus.Exception, result.Status);
			Assert.Null(result.Exception);
		}

		[Fact]
		public void CallReturnsTheValueOrThrows()
		{
			Assert.Equal("value", _client.Call("Get", c => "value"));
			InvalidOperationException inner = new InvalidOperationException();
			// Call rethrows a plain Exception whose message is the call name and whose inner
			// exception is the one thrown.
			Exception ex = Assert.Throws<Exception>(() => _client.Call<string>("Get", c => throw inner));
			Assert.Equal("Get", ex.Message);
			Assert.Same(inner, ex.InnerException);
		}

		[Fact]
		public void CallAsyncHandsOnlyAResponseToItsHandlerOnAnotherThread()
		{
			int caller = Thread.CurrentThread.ManagedThreadId;
			BlockingCollection<string> handled = new BlockingCollection<string>();
			_client.CallAsync<string>("Fail", c => throw new InvalidOperationException(), handled.Add);
			// The handler records "caller" if it runs on the test's thread, so taking "value"
			// shows it ran elsewhere; the 500 ms wait after it shows the failed call never reached
			// its handler.
			_client.CallAsync("Get", c => "value", r => handled.Add(Thread.CurrentThread.ManagedThreadId == caller ? "caller" : r));
			Assert.Equal("value", handled.Take());
			Assert.False(handled.TryTake(out _, 500));
		}

		[Fact]
		public void CloseWaitsForACallInProgress()
		{
			using (ManualResetEvent started = new ManualResetEvent(false))
			using (ManualResetEvent closed = new ManualResetEvent(false)) {
				BlockingCollection<CommunicationState> states = new BlockingCollection<CommunicationState>();
				// The delegate signals it started, then holds up to 500 ms; closed is set only
				// after Close returns, so a state other than Closed means Close waited for the
				// call.
				_client.CallAsync("Wait", c => { started.Set(); closed.WaitOne(500); return c.State; }, states.Add);
				started.WaitOne();
				_client.Close();
				closed.Set();
				Assert.NotEqual(CommunicationState.Closed, states.Take());
			}
		}

		[Fact]
		public void CallAfterCloseCreatesANewClient()
		{
			CloudServiceClient first = _client.Call("Get", c => c);
			_client.Close();
			Assert.NotSame(first, _client.Call("Get", c => c));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void CallLogsOnlyWhenEnabled(bool enabled)
		{
			// Console.Error is process-wide, which is why the assembly turns off parallel tests;
			// the original writer is restored even if the call throws.
			TextWriter error = Console.Error;
			StringWriter log = new StringWriter();
			Console.SetError(log);
			try {
				_client.EnableCallLogging = enabled;
				_client.Call("Get", c => "value");
			}
			finally {
				Console.SetError(error);
			}
			Assert.Equal(enabled, log.ToString().Contains("Making service call: Get"));
		}
	}
}
