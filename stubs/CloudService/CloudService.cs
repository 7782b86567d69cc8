// Stand-in for the cloud service that the library's clients call: a small WCF service of its own,
// hosted by ServiceHost over HTTPS with one endpoint for each of BindingHelper's bindings.
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Threading;
using Dratavo.CloudServices.Client;
using Dratavo.CloudServices.Models;

namespace Dratavo.CloudServices.Stub
{
	[ServiceContract]
	public interface ICloudService
	{
		[OperationContract]
		string Login(string user, string password);

		[OperationContract]
		string Echo(string token, string text);
	}

	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
	public class CloudService : ICloudService
	{
		private readonly ConcurrentDictionary<string, string> _tokens = new ConcurrentDictionary<string, string>();

		public string Login(string user, string password)
		{
			if (string.IsNullOrEmpty(password))
				throw new FaultException("A password is required.");
			string token = Guid.NewGuid().ToString("N");
			_tokens[token] = user;
			return token;
		}

		public string Echo(string token, string text)
		{
			if (string.IsNullOrEmpty(text))
				throw new FaultException("A text is required.");
			if (token == null || !_tokens.ContainsKey(token))
				throw new FaultException(((int)AuthenticationStatus.TokenExpired).ToString());
			return text.ToUpperInvariant();
		}

		/// <summary>
		/// Opens the service on https://localhost:PORT/ with the endpoints binary, ws and basic.
		/// </summary>
		public static ServiceHost Open(int port)
		{
			ServiceHost host = new ServiceHost(new CloudService(), new Uri("https://localhost:" + port + "/"));
			host.AddServiceEndpoint(typeof(ICloudService), BindingHelper.GetBinaryBinding(), "binary");
			host.AddServiceEndpoint(typeof(ICloudService), BindingHelper.GetSecureWsHttpBinding(), "ws");
			host.AddServiceEndpoint(typeof(ICloudService), BindingHelper.GetBasicHttpBinding(), "basic");
			host.Open();
			return host;
		}

		public static void Main(string[] args)
		{
			ServiceHost host = Open(args.Length > 0 ? int.Parse(args[0]) : 8443);
			Console.WriteLine("Cloud service stand-in listening on " + host.BaseAddresses[0]);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
