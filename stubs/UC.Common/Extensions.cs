// Stand-in for the host's framework (UC.Common): the small extensions that the code calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace UC.Common.Extensions
{
	public static class StringExtensions
	{
		public static string ToSafeString(this string s) => s ?? "";

		public static bool IsNullOrEmpty(this string s) => string.IsNullOrEmpty(s);

		public static string Left(this string s, int length) => s.Length <= length ? s : s.Substring(0, length);

		/// <summary>
		/// Splits "host:port"; the port is -1 when there is none.
		/// </summary>
		public static void ExtractHostPort(this string s, out string host, out int port)
		{
			int colon = s.LastIndexOf(':');
			host = colon < 0 ? s : s.Substring(0, colon);
			if (colon < 0 || !int.TryParse(s.Substring(colon + 1), out port))
			{
				port = -1;
			}
		}
	}

	public static class ObjectExtensions
	{
		public static void ThrowIfNull(this object o, string name)
		{
			if (o == null)
			{
				throw new ArgumentNullException(name);
			}
		}

		public static T Cast<T>(this object o) => (T)o;
	}

	public static class DictionaryExtensions
	{
		public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> d, TKey key, TValue defaultValue) => d.TryGetValue(key, out var value) ? value : defaultValue;
	}

	public static class ExceptionExtensions
	{
		/// <summary>
		/// The exception itself, then each inner exception.
		/// </summary>
		public static IEnumerable<Exception> EnumerateInnerExceptions(this Exception ex)
		{
			for (var e = ex; e != null; e = e.InnerException)
			{
				yield return e;
			}
		}
	}

	public static class TaskExtensions
	{
		/// <summary>
		/// The task's result, or a TimeoutException after the time.
		/// </summary>
		public static Task<T> GetResultWithin<T>(this Task<T> task, int milliseconds, CancellationToken ct) => task.WaitAsync(TimeSpan.FromMilliseconds(milliseconds), ct);
	}

	public static class StreamExtensions
	{
		/// <summary>
		/// Hands each read to the callback until the stream ends or the token is cancelled.
		/// </summary>
		public static async Task ReadForeverAsync(this Stream stream, CancellationToken ct, Func<byte[], int, Task> onData)
		{
			var buffer = new byte[8192];
			int count;
			while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
			{
				await onData(buffer, count);
			}
		}
	}
}
