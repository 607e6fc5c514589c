/*
 * Holds a Google credential as raw JSON text plus a default bucket, and parses that JSON on demand
 * into a typed object whose properties mirror the keys of a service-account key file. Parsing
 * never throws: empty text or any deserialization failure yields null, so callers must check for
 * null.
 */
using Newtonsoft.Json;

namespace garretec.cloud.io.Google
{
    /// <summary>
    ///  This is was used to force consumers of this method to know about null credential
    ///  but now we dont care.. so its basically the same as GoogleCredential
    /// </summary>
    public class NullGoogleCredential : GoogleCredential { }


    public class GoogleCredential
    {
        public GoogleCredential()
        {
            // Starts as empty rather than null; CredentialsJson is left null until set.
            DefaultBucket = "";
        }

        public string CredentialsJson { get; set; }
        public string DefaultBucket { get; set; }

        /// <summary>
        /// Re-parses CredentialsJson on every read, so each get returns a new object built from the
        /// current text.
        /// </summary>
        public CredentialObj? JsonCredentialObject
        {
            get
            {
                if (string.IsNullOrWhiteSpace(CredentialsJson))
                {
                    return null;
                }

                try
                {
                    return JsonConvert.DeserializeObject<CredentialObj>(
                        CredentialsJson,
                        new JsonSerializerSettings
                        {
                            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                            DateFormatHandling = DateFormatHandling.MicrosoftDateFormat,
                            DateTimeZoneHandling = DateTimeZoneHandling.Local
                        }
                    );

                }
                catch
                {
                    // Malformed JSON is swallowed here; a null result means either no text or
                    // unparseable text.
                    return null;
                }
            }
        }

        #region god I hate this, who writes code like this, /me waves at Microsoft

        /// <summary>
        /// Property names are kept in snake_case so they match the JSON keys directly, with no
        /// attribute mapping needed.
        /// </summary>
        public class CredentialObj
        {
            public string type { get; set; }
            public string project_id { get; set; }
            public string private_key_id { get; set; }
            public string private_key { get; set; }
            public string client_email { get; set; }
            public string client_id { get; set; }
            public string auth_uri { get; set; }
            public string token_uri { get; set; }
            public string auth_provider_x509_cert_url { get; set; }
            public string client_x509_cert_url { get; set; }
        }

        #endregion god I hate this, who writes code like this, /me waves at Microsoft
    }
}
