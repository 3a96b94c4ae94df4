using System;
using System.IO;

namespace DeviceSetup {
	internal sealed class BlockedAccessException : IOException
	{
		internal const string BlockedPageUrl = "https://devicevendor.example/tv-box-guard/uk.html";

		internal BlockedAccessException(string s) : base(Localizer.GetMessage("Guard.Blocked") + " " + s + Environment.NewLine + "https://devicevendor.example/tv-box-guard/uk.html")
		{
		}

	}

}
