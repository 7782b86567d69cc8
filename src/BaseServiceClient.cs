using System;
using System.Configuration;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Threading;
using System.Threading.Tasks;
using Dratavo.CloudServices.Models;
using Dratavo.Logging;

namespace Dratavo.CloudServices.Client
{
	/// <summary>
	/// All service consumer clients must inherit from this class.
	/// </summary>
	public abstract class BaseServiceClient<TSelf, TInterface, TClient> where TSelf : class, new() where TInterface : class where TClient : ClientBase<TInterface>, ICommunicationObject
	{
		public static readonly TSelf Instance = new TSelf();
		protected static readonly LogCategory Logger = new LogCategory(typeof(TSelf).Name);
		protected TClient Client;
		private bool _enableCallLogging = true;
		private readonly object _clientLock = new object();
		
		protected string CurrentToken;

		protected BaseServiceClient() {}

		/// <summary>
		/// Creates a new instance of the TClient object.
		/// </summary>
		protected abstract TClient CreateClient();

		/// <summary>
		/// True if logging should be performed, false otherwise.
		/// </summary>
		public bool EnableCallLogging {
			get {
				return _enableCallLogging;
			}
			set {
				_enableCallLogging = value;
			}
		}

		/// <summary>
		/// Thie delegate is used to invoke service calls from within the BaseServiceClient.TryCall and
		/// BaseServiceClient.CallAsync methods.
		/// </summary>
		/// <typeparam name="TResponse">The anticipated response type.</typeparam>
		/// <returns>Returns a response value from the service call.</returns>
		public delegate TResponse CallDelegate<out TResponse>(TClient client);

		/// <summary>
		/// Attempts to make a call against the service using the provided call delegate.  If the call fails due to a
		/// communication or security issue then new authenitcation will be performed.
		/// </summary>
		/// <typeparam name="TResponse">The response type.</typeparam>
		/// <param name="call">The call delegate to use for the request.</param>
		/// <param name="failureLogMessage">A log message to use when recording an error.</param>
		/// <param name="attemptLimit">The maximum number of times to attempt the call, must be 1 or greater.</param>
		/// <returns>On a successful call returns the response wrapped in a Successful ServiceResult; otherwise a ServiceResult with the failure's status.</returns>
		public ServiceResult<TResponse> TryCall<TResponse>(CallDelegate<TResponse> call, string failureLogMessage = null, int attemptLimit = 2)
		{
			try {
				// attempt numbers the attempts; the post-increment in the loop test makes it 1 on the
				// first pass, so the catch blocks compare it against attemptLimit directly. With
				// attemptLimit of 2 the call runs at most twice. An attemptLimit below 1 skips the
				// loop and returns the Exception status with no exception attached.
				int attempt = 0;
				failureLogMessage = failureLogMessage ?? "Service Call Error";
				while (attempt++ < attemptLimit) {
					try {
						// Runs on every pass so that a client closed by Reconnect,
						// HandleServiceFault or a faulted channel is replaced before the delegate
						// is invoked. The lock keeps another call from closing or replacing the
						// client until the delegate returns.
						lock (_clientLock) {
							EnsureClient();
							return new ServiceResult<TResponse>(call.Invoke(Client));
						}
					}
					catch (SecurityNegotiationException ex) {
						Logger.Warn("A security negotiation error has been detected.");
						if (attempt >= attemptLimit) {
							Logger.Error(ex, "A SecurityNegotiationException has occurred after " + attempt + " attempts.");
							return new ServiceResult<TResponse>(ServiceResultStatus.Security, ex);
						}
						else {
							Logger.Warn(ex, "A SecurityNegotiationException has occurred. Attempting to reconnect...");
							Reconnect();
						}
					}
					catch (FaultException ex) {
						Logger.Error(ex, failureLogMessage);
						// HandleServiceFault always closes the client. It returns true only after
						// a renewed token and a reconnect, and only then is the call retried,
						// provided attempts remain.
						if (HandleServiceFault<TResponse>(ex) && attempt < attemptLimit)
							continue;
						return new ServiceResult<TResponse>(ServiceResultStatus.Fault, ex);
					}
					catch (EndpointNotFoundException ex) {
						if (!IsConnectionAvailable)
							Logger.Warn("An active Internet connection is not currently available.");
						else
							Logger.Error(ex, failureLogMessage);
						if (attempt >= attemptLimit)
							return new ServiceResult<TResponse>(ServiceResultStatus.Communication, ex);
						else
							Reconnect();
					}
					catch (CommunicationException ex) {
						// With no connection detected this returns at once instead of using up the
						// remaining attempts.
						if (!IsConnectionAvailable) {
							Logger.Warn("An active Internet connection is not currently available.");
							return new ServiceResult<TResponse>(ServiceResultStatus.Communication, ex);
						}
						else
							Logger.Error(ex, failureLogMessage);
						string lower = ex.Message.ToLowerInvariant();
						if (lower.Contains("certificate") || lower.Contains("protocol"))
							Logger.Warn("A certitficate or protocol error has been detected.");
						if (attempt >= attemptLimit)
							return new ServiceResult<TResponse>(ServiceResultStatus.Communication, ex);
						else
							Reconnect();
					}
					catch (Exception ex) {
						Logger.Error(ex, failureLogMessage);
						return new ServiceResult<TResponse>(ServiceResultStatus.Exception, ex);
					}
				}
			}
			catch (Exception ex) {
				Logger.Error(ex, "Fatal error during TryCall: " + failureLogMessage);
			}
			// Reached after a fatal error, or when attemptLimit is below 1.
			return new ServiceResult<TResponse>(ServiceResultStatus.Exception, null);
		}

		/// <summary>
		/// Performs a service call asynchrously.  Called within Task thread.
		/// </summary>
		/// <typeparam name="TResponse">The response object type.</typeparam>
		/// <param name="description">A friendly description of the call being performed.  Used for logging and debugging.</param>
		/// <param name="call">The delegate responsible for handling the service call.</param>
		/// <param name="responseHandler">The delegate responsible for handling the response.</param>
		/// <param name="logEntryArgs">An optional parameter which is passed to the Logger.  Useful for describing the request being made.</param>
		/// <param name="attemptLimit">The maximum number of time to call against the service; defalts to 2.</param>
		public void CallAsync<TResponse>(string description, CallDelegate<TResponse> call, Action<TResponse> responseHandler, object logEntryArgs = null, int attemptLimit = 2)
		{
			if (EnableCallLogging) {
				try {
					Logger.Info(description, logEntryArgs);
				}
				catch (Exception ex) {
					Logger.Error(ex, "Failed to write log entry!");
				}
			}
			// Exceptions are logged and swallowed inside the task, so the caller is never told of
			// a failure and responseHandler is not called. responseHandler runs on a thread-pool
			// thread, not on the caller's thread.
			Task.Factory.StartNew(() =>
			{
				TResponse response;
				try {
					response = Call(description, call, attemptLimit);
				}
				catch (Exception ex) {
					Logger.Error(ex, description, logEntryArgs);
					return;
				}
				try {
					responseHandler(response);
				}
				catch (Exception ex) {
					Logger.Error(ex, description, logEntryArgs);
				}
			}, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
		}

		/// <summary>
		/// Performs a service call synchronously.  This method will throw an exception in the case the result was not successful.
		/// </summary>
		/// <typeparam name="TResponse">The response type.</typeparam>
		/// <param name="description">A friendly description of the call being performed.  Used for logging and debugging.</param>
		/// <param name="call">The call delegate.</param>
		/// <param name="attemptLimit">The maximum number of time to call against the service; defalts to 2.</param>
		/// <returns>The TReponse service reponse.</returns>
		public TResponse Call<TResponse>(string description, CallDelegate<TResponse> call, int attemptLimit = 2)
		{
			if (EnableCallLogging)
				Logger.Info("Making service call: " + description);
			ServiceResult<TResponse> serviceResult = TryCall(call, null, attemptLimit);
			if (serviceResult.Status == ServiceResultStatus.Successful)
				return serviceResult.Value;
			else {
				Logger.Error(serviceResult.Exception, description);
				// TryCall reports failures as a status, so this turns any non-successful status
				// into a thrown exception. The inner exception may be null.
				throw new Exception(description, serviceResult.Exception);
			}
		}

		/// <summary>
		/// Handles faults thrown by the service FaultException class.  If this method returns true is possibe the
		/// call operation should be attempted again.  Derrived classes are allowed to overide this method.
		/// </summary>
		/// <param name="ex">The thrown FaultException</param>
		/// <returns>Returns true if the service fault was handled, otherwise false.</returns>
		protected virtual bool HandleServiceFault<V>(FaultException ex)
		{
			// The client is closed before the fault is examined, so the next pass through
			// EnsureClient creates a new one whether or not the fault is retried.
			CloseConnection();
			//detect errors
			int errorCode = -1;
			// Only faults whose message is an integer are taken as AuthenticationStatus codes; any
			// other fault is never retried.
			if (!int.TryParse(ex.Message, out errorCode)) {
				return false;
			}
			AuthenticationStatus status = (AuthenticationStatus)errorCode;
			if (status == AuthenticationStatus.IPNotMatched || status == AuthenticationStatus.TokenExpired) {
				Logger.Info("Renewing token...");
				bool renewalSuccessful = RenewToken();
				if (renewalSuccessful) {
					Reconnect();
					return true;
				}
			}
			else {
				Logger.Error(ex, "Unexpected service fault!");
			}
			return false;
		}

		/// <summary>
		/// Derrived classes can override this method and use it to renew the current token string.  This method is
		/// called only when the server has determined the client security credentials are invalid.  When this
		/// happens it is necessary to create a completely new token; in some cases this might requre
		/// an update the username and password credentials.
		/// </summary>
		/// <returns>
		/// Returns true if the token was successfully renewed, otherwise false.
		/// Defaults to false if derrived class does not override this method.
		/// </returns>
		protected virtual bool RenewToken()
		{
			return false;
		}

		/// <summary>
		/// Ensures the service client is ready to make calls against the service.
		/// </summary>
		protected void EnsureClient()
		{
			// The field is read once into a local so that the null check and the State checks see
			// the same instance.
			TClient localClient = Client;
			if (localClient == null || 
				localClient.State == CommunicationState.Faulted ||
				localClient.State == CommunicationState.Closing ||
				localClient.State == CommunicationState.Closed)
				Reconnect();
		}

		/// <summary>
		/// Reconnects the service client
		/// </summary>
		protected void Reconnect()
		{
			lock (_clientLock) {
				CloseConnection();
				Client = CreateClient();
			}
		}

		private void CloseConnection()
		{
			// The field is read once so that the finally block clears the field only if no other
			// client has been assigned to it meanwhile.
			Monitor.Enter(_clientLock);
			TClient localClient = Client;
			try {
				if (localClient == null)
					return;
				if (localClient.State == CommunicationState.Closed)
					return;
				Logger.Info("Closing service client connection...");
				try {
					localClient.Close(TimeSpan.FromSeconds(2.0));
				}
				catch {
					// Close can throw, for example on a faulted channel or after the timeout;
					// Abort then tears the channel down without waiting.
					localClient.Abort();
				}
			}
			catch (Exception ex) {
				Logger.Error(ex,"General error when closing client.");
			}
			finally {
				if (localClient == Client)
					Client = default (TClient);
				Monitor.Exit(_clientLock);
			}
		}

		/// <summary>
		/// Detects whether or not an active Internet connection is available.
		/// http://stackoverflow.com/questions/520347/how-do-i-check-for-a-network-connection
		/// </summary>
		/// <returns>True when a connection is available.</returns>
		private bool IsConnectionAvailable
		{
			get {
				try {
					// Opens a TCP connection to the ConnectionCheckHost and ConnectionCheckPort app
					// settings on each read, so this check can block for up to the connect timeout.
					// Any failure counts as no connection.
					using (TcpClient tcpClient = new TcpClient(ConfigurationManager.AppSettings["ConnectionCheckHost"] ?? "www.google.com", int.Parse(ConfigurationManager.AppSettings["ConnectionCheckPort"] ?? "80"))) {
						tcpClient.Close();
						return true;
					}
	            }
	            catch {
	                return false;
	            }
			}
        }

		/// <summary>
		/// Closes the client connection.
		/// </summary>
		public void Close()
		{
			CloseConnection();
		}
	}
}
