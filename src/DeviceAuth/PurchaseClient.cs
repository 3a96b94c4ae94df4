/*
 * Asks a remote purchase service whether a device, identified by its MAC string, may proceed, and
 * accepts the answer only after checking an RSA-SHA256 signed JSON envelope. RequestAsync posts
 * the MAC, a fresh random nonce and optional phone, code and transition fields, reads at most
 * 16384 bytes, and passes the text to VerifyEnvelope with a date-window checker. VerifyEnvelope
 * checks the signature, the payload shape, the MAC and nonce binding and the time window, then
 * returns a status word. An "allowed" verdict stores the raw envelope in lastReceipt, which
 * ReadAsync returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

using DeviceSetup;

namespace DeviceAuth
{
	public sealed class PurchaseClient : IStringProcessor, ITextFetcher
	{
		private const string PurchaseUrl = "https://licensing.example/app/purchase-check.php";
		/// <summary>
		/// Raw envelope of the last request that verified as "allowed"; one instance keeps one
		/// value across calls, and each RequestAsync clears it first.
		/// </summary>
		private string lastReceipt;

		/// <summary>
		/// Optional observer given an event name, the HTTP status (0 before any response) and
		/// elapsed milliseconds; exceptions it throws are swallowed by RaiseTrace.
		/// </summary>
		public Action<string, int, long> TraceHandler;

		/// <summary>
		/// Returns null for the three non-fatal statuses and the receipt for "allowed"; any other
		/// verdict, such as code_invalid or one of its reason words, throws IOException.
		/// </summary>
		public async Task<string> ReadAsync(string mac)
		{
			string text = await this.RequestAsync(mac, null, null, true);
			if (text == "phone_required" || text == "purchase_required" || text == "temporary")
			{
				return null;
			}
			if (text != "allowed" || lastReceipt == null)
			{
				throw new IOException(Localizer.GetMessage("Purchase.Unavailable"));
			}
			return lastReceipt;
		}

		private void RaiseTrace(string eventName, int statusCode, long elapsedMilliseconds)
		{
			try
			{
				if (TraceHandler != null)
				{
					TraceHandler(eventName, statusCode, elapsedMilliseconds);
				}
			}
			catch
			{
			}
		}

		public Task<string> CombineAsync(string mac, string phone)
		{
			// The transition flag is sent only when a phone number is given.
			return this.RequestAsync(mac, phone, null, phone != null);
		}

		public Task<string> CombineAlternateAsync(string mac, string code)
		{
			return this.RequestAsync(mac, null, code, true);
		}

		private async Task<string> RequestAsync(string mac, string phone, string code, bool transition = false)
		{
			// Cleared before any network work, so a failed or non-allowed request never leaves an
			// older receipt behind.
			lastReceipt = null;
			Stopwatch clock = Stopwatch.StartNew();
			this.RaiseTrace("purchase_request", 0, 0L);
			// The 32 random bytes become 64 lowercase hex characters that must come back in the
			// signed payload, tying the answer to this request.
			byte[] nonceBytes = new byte[32];
			using (RandomNumberGenerator randomNumberGenerator = RandomNumberGenerator.Create())
			{
				randomNumberGenerator.GetBytes(nonceBytes);
			}
			string nonce = BitConverter.ToString(nonceBytes).Replace("-", "").ToLowerInvariant();
			Dictionary<string, object> body = new Dictionary<string, object>
			{
				{ "mac", mac },
				{ "nonce", nonce }
			};
			if (phone != null)
			{
				body["phone"] = phone;
			}
			if (code != null)
			{
				body["code"] = code;
			}
			if (transition)
			{
				body["transition"] = 1;
			}
			byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
			// Adds TLS 1.2 to the process-wide protocol set without removing protocols already
			// enabled.
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			HttpWebRequest hrq = (HttpWebRequest)WebRequest.Create(PurchaseUrl);
			hrq.Method = "POST";
			hrq.ContentType = "application/json";
			hrq.Accept = "application/json";
			hrq.ContentLength = bytes.Length;
			// Redirects are not followed, so a 3xx status reaches the non-200 check below and
			// fails.
			hrq.AllowAutoRedirect = false;
			hrq.Timeout = 35000;
			hrq.ReadWriteTimeout = 35000;
			int statusCode = 0;
			string result;
			try
			{
				// The 35-second token aborts the request if the whole exchange runs over, not just
				// a single read or write; the abort surfaces as a WebException handled below.
				using (CancellationTokenSource cts = new CancellationTokenSource(35000))
				using (cts.Token.Register(hrq.Abort))
				{
					using (Stream requestStream = await hrq.GetRequestStreamAsync())
					{
						await requestStream.WriteAsync(bytes, 0, bytes.Length);
					}
					using (HttpWebResponse wrs = (HttpWebResponse)await hrq.GetResponseAsync())
					{
						statusCode = (int)wrs.StatusCode;
						this.RaiseTrace("purchase_http", statusCode, clock.ElapsedMilliseconds);
						if (wrs.StatusCode != HttpStatusCode.OK)
						{
							throw new IOException();
						}
						// A declared length over the limit is rejected before reading; an unknown
						// length is -1, passes here, and is bounded by the loop instead.
						if (wrs.ContentLength > 16384)
						{
							throw new ReceiptException("size");
						}
						using (Stream s = wrs.GetResponseStream())
						using (MemoryStream ms = new MemoryStream())
						{
							byte[] buffer = new byte[2048];
							int read;
							while ((read = await s.ReadAsync(buffer, 0, buffer.Length)) > 0)
							{
								if (ms.Length + read > 16384)
								{
									throw new ReceiptException("size");
								}
								ms.Write(buffer, 0, read);
							}
							// When a length was declared, a body of a different size counts as
							// truncated.
							if (wrs.ContentLength >= 0 && ms.Length != wrs.ContentLength)
							{
								throw new EndOfStreamException();
							}
							string text = Encoding.UTF8.GetString(ms.ToArray());
							// Today's local date is checked against the payload's issue time, with
							// the time spent so far in this request as the tolerance.
							string verdict = VerifyEnvelopeWithDate(text, "<RSAKeyValue><Modulus>vIeqXRDeTtnfJvuqxavtTKje3hd0LrLrlSK9pcRYswjaQwi/zc8yQN8a5mtm3KWZIiZ1Ec6MTaQmtnJVXdAc4AYvMCl9C6KiDAfnJg7jCvc2ef1L27Uk518ESN70a+gbKeum4JcBK2XbzuhgIOIDtFiqejTyOPTAVXf0S2aP+7KpBTuXOebqSrhzHzLZRQ6vdplw1l5FPEZhCCSlkSvKdrPmoKbaNF+hnyyKX/0fEw0KL3HkzBNIjHOWZwbGODFQ/+4WFeR5158BtUTW1G7ZSZ9upgHossopdcxOn21mhSKSuVKY0USUXGkWGh2XPVyp5+r8XcLxJQfhAiKzgOxb6XRn/myBNYzD9bG3zS9owy7E49u33bY5vs8f8q7r+rJbcAhcqW2mDbmkQpsPL2yqF+rr8nrHmoL4K8QDOx+V4uiJhH6wl5wjVUtfW7GYf06OaL7K8mMEMNZ5lAoSjV+dVWNRGD81fMJ77+CtK80buMqecMZP+FJxbP05m+Q/JY8T</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", mac, nonce, DateTime.Today, clock.Elapsed);
							if (verdict == "allowed")
							{
								lastReceipt = text;
							}
							this.RaiseTrace("purchase_" + verdict, 200, clock.ElapsedMilliseconds);
							result = verdict;
						}
					}
				}
			}
			catch (ReceiptException receiptException)
			{
				// Receipt failures are traced and rethrown unchanged rather than turned into the
				// localized error.
				this.RaiseTrace("purchase_error_receipt_" + receiptException.Reason, statusCode, clock.ElapsedMilliseconds);
				throw;
			}
			catch (Exception ex)
			{
				WebException webException = ex as WebException;
				HttpWebResponse errorResponse = ((webException != null) ? webException.Response : null) as HttpWebResponse;
				if (errorResponse != null)
				{
					statusCode = (int)errorResponse.StatusCode;
					errorResponse.Close();
				}
				// Trace name is the WebException status (such as Timeout), response_read when an
				// IOException follows a 200 response, or otherwise the exception type name.
				string name = ((webException != null) ? webException.Status.ToString() : ((statusCode == 200 && ex is IOException) ? "response_read" : ex.GetType().Name));
				this.RaiseTrace("purchase_error_" + name, statusCode, clock.ElapsedMilliseconds);
				// These exception kinds become a localized IOException; anything else propagates
				// as thrown.
				if (ex is WebException || ex is IOException || ex is SecurityException || ex is CryptographicException || ex is ArgumentException || ex is InvalidOperationException)
				{
					throw new IOException(Localizer.GetMessage("Purchase.Unavailable"));
				}
				throw;
			}
			return result;
		}

		private static string ReadString(Dictionary<string, object> values, string key)
		{
			if (!values.TryGetValue(key, out var value) || !(value is string))
			{
				throw new IOException();
			}
			return (string)value;
		}

		/// <summary>
		/// Small JSON integers arrive as int and larger ones as long; fractional numbers and other
		/// types are rejected.
		/// </summary>
		private static long ReadLong(Dictionary<string, object> values, string key)
		{
			if (!values.TryGetValue(key, out var value) || (!(value is int) && !(value is long)))
			{
				throw new IOException();
			}
			return Convert.ToInt64(value);
		}

		/// <summary>
		/// now must use the same Unix-seconds scale as the payload's issued and expires fields.
		/// </summary>
		public static string VerifyEnvelopeAtTime(string envelope, string publicKeyXml, string mac, string nonce, long now)
		{
			ClockWindow window = new ClockWindow();
			window.ReferenceTime = now;
			return VerifyEnvelope(envelope, publicKeyXml, mac, nonce, window.CheckWindow);
		}

		internal static string VerifyEnvelopeWithDate(string envelope, string publicKeyXml, string mac, string nonce, DateTime issuedDate, TimeSpan tolerance)
		{
			DateWindow window = new DateWindow();
			window.IssuedDate = issuedDate;
			window.Tolerance = tolerance;
			return VerifyEnvelope(envelope, publicKeyXml, mac, nonce, window.CheckDateWindow);
		}

		private sealed class ClockWindow
		{
			public long ReferenceTime;

			/// <summary>
			/// Allows 60 seconds of skew: with ReferenceTime 1000, issued 1061 fails as future,
			/// issued 1060 passes, and expires 1000 fails as expired.
			/// </summary>
			public void CheckWindow(long issued, long expires)
			{
				if (issued > ReferenceTime + 60)
				{
					throw new ReceiptException("future");
				}
				if (expires <= ReferenceTime)
				{
					throw new ReceiptException("expired");
				}
			}
		}

		private sealed class DateWindow
		{
			public DateTime IssuedDate;

			public TimeSpan Tolerance;

			public void CheckDateWindow(long issued, long expires)
			{
				// VerifyEnvelope has already fixed expires - issued at 300, so the tolerance must
				// stay under 300 seconds or the receipt counts as expired.
				if (Tolerance < TimeSpan.Zero || Tolerance >= TimeSpan.FromSeconds(expires - issued))
				{
					throw new ReceiptException("expired");
				}
				DateTime dateTime = DateTimeOffset.FromUnixTimeSeconds(issued).UtcDateTime;
				// The accepted dates span UTC offsets from -12 to +14 hours: if issued is 20:00
				// UTC with a 2-second tolerance, IssuedDate may be that day or the next.
				DateTime date = dateTime.AddHours(-12.0).Date;
				DateTime date2 = dateTime.Add(Tolerance).AddHours(14.0).Date;
				if (IssuedDate.Date < date || IssuedDate.Date > date2)
				{
					throw new ReceiptException("date");
				}
			}
		}

		private static string VerifyEnvelope(string envelope, string publicKeyXml, string mac, string nonce, Action<long, long> checkTime)
		{
			// Names the stage reached, envelope, signature or payload, which becomes the
			// ReceiptException reason if a listed exception occurs.
			string text = "envelope";
			try
			{
				if (envelope != null && envelope.Length > 16384)
				{
					throw new ReceiptException("size");
				}
				JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
				javaScriptSerializer.MaxJsonLength = 16384;
				javaScriptSerializer.RecursionLimit = 8;
				Dictionary<string, object> dictionary = javaScriptSerializer.Deserialize<Dictionary<string, object>>(envelope);
				byte[] array = Convert.FromBase64String(ReadString(dictionary, "payload"));
				byte[] rgbSignature = Convert.FromBase64String(ReadString(dictionary, "signature"));
				text = "signature";
				// Provider type 24 is the RSA/AES provider, which supports SHA-256 verification;
				// the imported public key is not persisted.
				using (RSACryptoServiceProvider rSACryptoServiceProvider = new RSACryptoServiceProvider(new CspParameters(24)))
				{
					rSACryptoServiceProvider.PersistKeyInCsp = false;
					rSACryptoServiceProvider.FromXmlString(publicKeyXml);
					if (!rSACryptoServiceProvider.VerifyData(array, "SHA256", rgbSignature))
					{
						throw new IOException();
					}
				}
				text = "payload";
				Dictionary<string, object> dictionary2 = javaScriptSerializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(array));
				long issued = ReadLong(dictionary2, "issued");
				long expires = ReadLong(dictionary2, "expires");
				string text2 = ReadString(dictionary2, "status");
				// The payload must be version 1, valid for exactly 300 seconds, with a known
				// status; checked arithmetic turns overflow into OverflowException, reported as a
				// payload failure.
				if (ReadLong(dictionary2, "v") != 1 || checked(expires - issued) != 300L || (text2 != "allowed" && text2 != "phone_required" && text2 != "purchase_required" && text2 != "code_invalid"))
				{
					throw new IOException();
				}
				// A valid signature is not enough: the payload must echo this request's MAC and
				// nonce.
				if (ReadString(dictionary2, "mac") != mac || ReadString(dictionary2, "nonce") != nonce)
				{
					throw new ReceiptException("binding");
				}
				checkTime(issued, expires);
				// An allowed status whose grant is missing or is not exactly "entitlement" is
				// downgraded to "temporary".
				if (text2 == "allowed")
				{
					if (!dictionary2.TryGetValue("grant", out var value))
					{
						return "temporary";
					}
					if (!(value is string) || (string)value != "entitlement")
					{
						return "temporary";
					}
				}
				// code_invalid is refined to one of three known reasons; an unknown reason leaves
				// code_invalid.
				if (text2 == "code_invalid" && dictionary2.TryGetValue("reason", out var value2) && value2 is string)
				{
					string[] reasons = new string[3] { "code_not_found", "code_revoked", "code_bound_elsewhere" };
					foreach (string text3 in reasons)
					{
						if ((string)value2 == text3)
						{
							return (string)value2;
						}
					}
				}
				return text2;
			}
			catch (ReceiptException)
			{
				// Keeps the specific reason, such as binding or expired, instead of the stage
				// name.
				throw;
			}
			catch (Exception ex)
			{
				// Maps these failures to the stage name: bad Base64 in the signature field gives
				// "envelope", since text changes only after decoding, while a failed VerifyData
				// gives "signature".
				if (ex is IOException || ex is ArgumentException || ex is FormatException || ex is InvalidOperationException || ex is InvalidCastException || ex is CryptographicException || ex is NullReferenceException || ex is OverflowException)
				{
					throw new ReceiptException(text);
				}
				throw;
			}
		}
	}
}
