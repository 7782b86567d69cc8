using System;
using System.ServiceModel;
using Dratavo.CloudServices.Client;
using Dratavo.CloudServices.Example;
using Dratavo.CloudServices.Stub;
using Xunit;

namespace Dratavo.CloudServices.Client.Tests
{
	/// <summary>
	/// Opens the stand-in service on the port that App.config names.
	/// </summary>
	public class CloudServiceFixture : IDisposable
	{
		private readonly ServiceHost _host = CloudService.Open(8443);

		public void Dispose()
		{
			_host.Close();
		}
	}

	/// <summary>
	/// Calls through the stand-in service.
	/// </summary>
	public class CloudServiceTests : IClassFixture<CloudServiceFixture>
	{
		private int _runs;

		private ServiceResult<string> Echo(CloudClient client, string text, int attemptLimit = 2)
		{
			// CurrentToken is read only when the delegate runs, so a retry after renewal sends the
			// new token; _runs counts echo runs, not the Login in RenewToken, and starts at 0
			// because xUnit makes a new instance per test.
			return client.TryCall(c => { _runs++; return client.Echo(text)(c); }, null, attemptLimit);
		}

		[Theory]
		[InlineData("binary")]
		[InlineData("ws")]
		[InlineData("basic")]
		public void EachBindingRenewsTheTokenAndReturnsTheAnswer(string endpoint)
		{
			ServiceResult<string> result = Echo(new CloudClient { Endpoint = endpoint }, "hello");
			Assert.Equal(ServiceResultStatus.Successful, result.Status);
			Assert.Equal("HELLO", result.Value);
			Assert.Equal(2, _runs);
		}

		[Fact]
		public void ARenewedTokenIsKeptWhenNoAttemptIsLeft()
		{
			CloudClient client = new CloudClient();
			Assert.Equal(ServiceResultStatus.Fault, Echo(client, "hello", 1).Status);
			Assert.Equal("HELLO", Echo(client, "hello", 1).Value);
		}

		[Theory]
		[InlineData("", "hello")]
		[InlineData("secret", "")]
		public void AFaultIsNotRetriedWithoutARenewedToken(string password, string text)
		{
			// An empty password makes Login fault, so no token is renewed; an empty text faults
			// before the token is checked.
			Assert.Equal(ServiceResultStatus.Fault, Echo(new CloudClient { Password = password }, text).Status);
			Assert.Equal(1, _runs);
		}

		[Fact]
		public void ACommunicationErrorIsRetriedWhileTheServiceAnswers()
		{
			int runs = 0;
			ServiceResult<string> result = new CloudClient().TryCall<string>(c => { runs++; throw new CommunicationException("lost"); });
			Assert.Equal(ServiceResultStatus.Communication, result.Status);
			Assert.Equal(2, runs);
		}
	}
}
