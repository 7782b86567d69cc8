/*
 * Builds WCF bindings with fixed timeouts and size limits in three forms: a custom binary-encoded
 * HTTPS binding, a WSHttpBinding and a BasicHttpBinding. Each call returns a new binding with no
 * shared state, so a caller can change its copy without touching other clients. Both standard
 * bindings switch to transport security with no client credential, so their endpoints must use
 * https addresses.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Xml;
using System.ServiceModel.Channels;
using System.Net;
using Dratavo.Logging;

namespace Dratavo.CloudServices.Client
{
	/// <summary>
	/// Helper class responsible for instantiating well formed service binding objects.
	/// </summary>
	public static class BindingHelper
	{
		/// <summary>
		/// Returns a secure custom binding, which uses HTTPS transport and binary rather than soap encoding.
		/// </summary>
		public static CustomBinding GetBinaryBinding()
		{
			// WCF requires the transport element to be last in a CustomBinding, after the encoder.
			// In buffered mode MaxBufferSize must equal MaxReceivedMessageSize, which is why both
			// are int.MaxValue.
			CustomBinding customBinding = new CustomBinding(
				new BindingElement[]
			{
				new BinaryMessageEncodingBindingElement()
				{
					// These quotas repeat the values in GetDefaultReaderQuotas. A string longer
					// than 640000 characters or an array longer than 16384 items fails to
					// deserialize.
					ReaderQuotas =
					{
						MaxArrayLength = 16384,
						MaxBytesPerRead = 4096,
						MaxNameTableCharCount = 16384,
						MaxDepth = 64,
						MaxStringContentLength = 640000
					}
				},
				new HttpsTransportBindingElement()
				{
					AuthenticationScheme = AuthenticationSchemes.Anonymous,
					MaxBufferPoolSize = 524288L,
					MaxReceivedMessageSize = int.MaxValue,
					MaxBufferSize = int.MaxValue,
					AllowCookies = true,
					HostNameComparisonMode = HostNameComparisonMode.StrongWildcard,
					TransferMode = TransferMode.Buffered
				}
			});
			// Opening and closing a channel may each take 10 seconds, while sending a request and
			// waiting for its reply are each allowed one minute.
			customBinding.CloseTimeout = TimeSpan.FromSeconds(10.0);
			customBinding.OpenTimeout = TimeSpan.FromSeconds(10.0);
			customBinding.ReceiveTimeout = TimeSpan.FromMinutes(1.0);
			customBinding.SendTimeout = TimeSpan.FromMinutes(1.0);
			return customBinding;
		}

		/// <summary>
		/// Returns a set of WS reader quotas with relatively larger values.
		/// </summary>
		private static XmlDictionaryReaderQuotas GetDefaultReaderQuotas()
		{
			//default
			return new XmlDictionaryReaderQuotas() {
				MaxArrayLength = 16384,
				MaxBytesPerRead = 4096,
				MaxNameTableCharCount = 16384,
				MaxDepth = 64,
				MaxStringContentLength = 640000
			};
		}

		/// <summary>
		/// Returns a secure WS HTTP binding.
		/// </summary>
		public static WSHttpBinding GetSecureWsHttpBinding()
		{
			// The SecurityMode.None passed here is overwritten by Transport in the initializer.
			// Under transport security the Message settings have no effect. A
			// MaxReceivedMessageSize of 2097152 limits replies to 2 MiB.
			WSHttpBinding binding = new WSHttpBinding(SecurityMode.None, false) {
				AllowCookies = false,
				CloseTimeout = TimeSpan.FromSeconds(10.0),
				OpenTimeout = TimeSpan.FromSeconds(10.0),
				ReceiveTimeout = TimeSpan.FromMinutes(1.0),
				SendTimeout = TimeSpan.FromMinutes(1.0),
				UseDefaultWebProxy = true,
				BypassProxyOnLocal = false,
				TransactionFlow = false,
				HostNameComparisonMode = HostNameComparisonMode.StrongWildcard,
				MaxBufferPoolSize = 524288,
				MaxReceivedMessageSize = 2097152,
				MessageEncoding = WSMessageEncoding.Text,
				TextEncoding = System.Text.Encoding.UTF8,
				ReaderQuotas = GetDefaultReaderQuotas(),
				Security =
				{
					Mode = SecurityMode.Transport,
					Message =
					{
						EstablishSecurityContext = false,
						ClientCredentialType = MessageCredentialType.None,
						NegotiateServiceCredential = false
					}
				}
		   };
			// With this set, HTTPS runs with no client certificate or HTTP authentication.
			binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
			return binding;
		}

		/// <summary>
		/// Returns a basic HTTP binding which uses transport security.
		/// </summary>
		public static BasicHttpBinding GetBasicHttpBinding()
		{
			// Only timeouts are set here, so size limits and reader quotas keep the
			// BasicHttpBinding defaults.
			BasicHttpBinding binding = new BasicHttpBinding() {
					OpenTimeout = TimeSpan.FromSeconds(10),
					SendTimeout = TimeSpan.FromSeconds(10),
					ReceiveTimeout = TimeSpan.FromSeconds(30),
					CloseTimeout = TimeSpan.FromSeconds(5.0),
			};
			binding.Security.Mode = BasicHttpSecurityMode.Transport;
			binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
			return binding;
		}
	}
}
