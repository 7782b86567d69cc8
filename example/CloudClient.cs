using System.Configuration;
using System.Net;
using System.Net.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Dratavo.CloudServices.Client;
using Dratavo.CloudServices.Stub;

namespace Dratavo.CloudServices.Example
{
	/// <summary>
	/// The WCF client of the cloud service's contract.
	/// </summary>
	public class CloudServiceClient : ClientBase<ICloudService>, ICloudService
	{
		public CloudServiceClient(Binding binding, EndpointAddress address) : base(binding, address) {}

		public string Login(string user, string password)
		{
			return Channel.Login(user, password);
		}

		public string Echo(string token, string text)
		{
			return Channel.Echo(token, text);
		}
	}

	/// <summary>
	/// Calls the cloud service through one of its endpoints: binary, ws or basic.
	/// </summary>
	public class CloudClient : BaseServiceClient<CloudClient, ICloudService, CloudServiceClient>
	{
		public string Address = ConfigurationManager.AppSettings["ServiceAddress"];
		public string User = ConfigurationManager.AppSettings["User"];
		public string Password = ConfigurationManager.AppSettings["Password"];
		public string Endpoint = "binary";

		static CloudClient()
		{
			// Trusts the stand-in's self-signed certificate, for localhost only.
			ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
				errors == SslPolicyErrors.None || (sender as HttpWebRequest)?.RequestUri.Host == "localhost";
		}

		protected override CloudServiceClient CreateClient()
		{
			Binding binding = Endpoint == "binary" ? (Binding)BindingHelper.GetBinaryBinding()
				: Endpoint == "ws" ? (Binding)BindingHelper.GetSecureWsHttpBinding()
				: BindingHelper.GetBasicHttpBinding();
			return new CloudServiceClient(binding, new EndpointAddress(Address + Endpoint));
		}

		protected override bool RenewToken()
		{
			ServiceResult<string> result = TryCall(client => client.Login(User, Password), "Login failed", 1);
			if (result.Status != ServiceResultStatus.Successful)
				return false;
			CurrentToken = result.Value;
			return true;
		}

		/// <summary>
		/// Returns the call delegate that echoes the text with the current token.
		/// </summary>
		public CallDelegate<string> Echo(string text)
		{
			return client => client.Echo(CurrentToken, text);
		}
	}
}
