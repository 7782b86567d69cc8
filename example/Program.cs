using System;
using System.Threading;
using Dratavo.CloudServices.Client;

namespace Dratavo.CloudServices.Example
{
	public static class Program
	{
		public static void Main()
		{
			foreach (string endpoint in new[] { "binary", "ws", "basic" }) {
				CloudClient client = new CloudClient { Endpoint = endpoint };
				Console.WriteLine("Endpoint " + endpoint);
				foreach (string text in new[] { "hello", "cloud", "services" })
					Print(client.TryCall(client.Echo(text)));
				Console.WriteLine("Call: " + client.Call("Echo", client.Echo("call")));
				// Waits for the handler so the client is not closed before the asynchronous answer
				// arrives.
				using (ManualResetEvent done = new ManualResetEvent(false)) {
					client.CallAsync("Echo", client.Echo("async"), response => { Console.WriteLine("CallAsync: " + response); done.Set(); });
					done.WaitOne();
				}
				Print(client.TryCall(client.Echo("")));
				client.Close();
			}
			CloudClient nowhere = new CloudClient { Address = "https://localhost:1/" };
			Print(nowhere.TryCall(nowhere.Echo("nobody listens")));
			nowhere.Close();
		}

		private static void Print(ServiceResult<string> result)
		{
			Console.WriteLine(result.Status + ": " + (result.Value ?? result.Exception?.Message));
		}
	}
}
