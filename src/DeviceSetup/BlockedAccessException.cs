/*
 * Signals blocked access as an IOException whose message is a localized notice, then the reason,
 * then the blocked-page address on a new line.
 */
using System;
using System.IO;

namespace DeviceSetup {
	internal sealed class BlockedAccessException : IOException
	{
		internal const string BlockedPageUrl = "https://devicevendor.example/tv-box-guard/uk.html";

		internal BlockedAccessException(string reason) : base(Localizer.GetMessage("Guard.Blocked") + " " + reason + Environment.NewLine + BlockedPageUrl)
		{
		}

	}

}
