/*
 * Holds Azure endpoint settings, defaulting to the core.windows.net suffix over https without SAS;
 * UseHttps compares the protocol ignoring case.
 */
using System;

namespace garretec.cloud.io.Azure
{
	public class AzureConfiguration
	{
		public AzureConfiguration()
		{
			EndpointSuffix = "core.windows.net";
			EndpointProtocol = "https";
			UseSas = false;
		}

		public string EndpointSuffix { get; set; }

		public string EndpointProtocol { get; set; }

		public bool UseSas { get; set; }

		public bool UseHttps => "https".Equals(EndpointProtocol, StringComparison.OrdinalIgnoreCase);
	}
}
