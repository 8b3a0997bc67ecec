// Stand-in for the host's framework (UC.Common): the packet format, the stream reader and the
// running task that the client library rests on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace UC.Common.Misc
{
	/// <summary>
	/// One XML element; its child elements are its named values and sub packets. A name that is no
	/// valid XML name travels encoded and reads back as it was given.
	/// </summary>
	public class DbPacket : IEnumerable<DbPacket>
	{
		private readonly XElement _element;

		public DbPacket(string name) : this(new XElement(XmlConvert.EncodeName(name))) { }

		public DbPacket(XElement element)
		{
			_element = element;
		}

		public string Name => XmlConvert.DecodeName(_element.Name.LocalName);

		/// <summary>
		/// The id attribute of the element, "" when it has none.
		/// </summary>
		public string Id => (string)_element.Attribute("id") ?? "";

		public string OuterXml => _element.ToString(SaveOptions.DisableFormatting);

		public string this[string name]
		{
			get => get_Value(name);
			set => set_Value(name, value);
		}

		/// <summary>
		/// A missing value reads as "".
		/// </summary>
		public string get_Value(string name) => GetString(name, "");

		public void set_Value(string name, string value) => SetValue(name, value, false);

		public void SetValue(string name, string value, bool asAttribute)
		{
			if (asAttribute)
			{
				SetAttribute(name, value);
			}
			else
			{
				SubPacket(name)._element.Value = value ?? "";
			}
		}

		/// <summary>
		/// Returns the value, or the default when the packet has no value of that name.
		/// </summary>
		public string GetString(string name, string defaultValue)
		{
			return _element.Element(XmlConvert.EncodeName(name))?.Value ?? (string)_element.Attribute(XmlConvert.EncodeName(name)) ?? defaultValue;
		}

		public void SetAttribute(string name, string value) => _element.SetAttributeValue(XmlConvert.EncodeName(name), value);

		/// <summary>
		/// Gets the child packet of that name, adding it when there is none.
		/// </summary>
		public DbPacket SubPacket(string name)
		{
			var child = _element.Element(XmlConvert.EncodeName(name));
			if (child == null)
			{
				_element.Add(child = new XElement(XmlConvert.EncodeName(name)));
			}
			return new DbPacket(child);
		}

		/// <summary>
		/// Adds an empty child packet for each name.
		/// </summary>
		public void CreatePackets(params string[] names)
		{
			foreach (var name in names)
			{
				_element.Add(new XElement(XmlConvert.EncodeName(name)));
			}
		}

		public IEnumerator<DbPacket> GetEnumerator() => _element.Elements().Select(e => new DbPacket(e)).GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>
	/// Cuts a text stream into whole XML documents: a document may come split over several appends,
	/// and one append may hold several documents.
	/// </summary>
	public class ContinuousXmlReader2
	{
		private readonly StringBuilder _buffer = new();

		public void Reset() => _buffer.Clear();

		public IEnumerable<XmlDocument> Append(string text)
		{
			_buffer.Append(text);
			var s = _buffer.ToString();
			var documents = new List<XmlDocument>();
			int depth = 0, start = 0;
			for (int i = s.IndexOf('<'); i >= 0; i = s.IndexOf('<', i + 1))
			{
				int end = s.IndexOf('>', i);
				if (end < 0)
				{
					break;
				}
				char c = s[i + 1];
				if (c != '?' && c != '!')
				{
					depth += c == '/' ? -1 : s[end - 1] == '/' ? 0 : 1;
					if (depth == 0)
					{
						var document = new XmlDocument();
						document.LoadXml(s.Substring(start, end + 1 - start));
						documents.Add(document);
						start = end + 1;
					}
				}
				i = end;
			}
			_buffer.Remove(0, start);
			return documents;
		}
	}

	/// <summary>
	/// A background task with its own cancellation.
	/// </summary>
	public sealed class RunningTask : IDisposable
	{
		private readonly CancellationTokenSource _cts = new();
		private Task _task;

		public static RunningTask Start(Func<CancellationToken, Task> action)
		{
			var result = new RunningTask();
			result._task = Task.Run(() => action(result._cts.Token));
			return result;
		}

		public void Cancel() => _cts.Cancel();

		public async Task CancelAndWait()
		{
			Cancel();
			try
			{
				await _task;
			}
			catch (OperationCanceledException)
			{
			}
		}

		public void Dispose() => _cts.Dispose();
	}
}
