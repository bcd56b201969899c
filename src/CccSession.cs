/*
 * Holds the state of one VPN session with a gateway and runs its two protocols. CCC requests are
 * parenthesised text sent by HTTPS POST and cover authentication, certificate enrollment and
 * renewal, client settings and location checks. SNX is a framed channel whose client_hello returns
 * the office-mode address, routes and DNS data. The constructor reads the profile XML into mConfig
 * and restores per-site state kept in Local under "<name>/<key>", and wipes that state when the
 * gateway GUID changes. snxConnect drives each connection: it opens the TLS socket, records and
 * verifies the server certificate, runs cccConnect when needed, then sends the SNX hello and
 * builds the route and namespace assignments.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;

using Windows.ApplicationModel;
using Windows.ApplicationModel.Resources;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Networking.Connectivity;
using Windows.Networking.Vpn;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Certificates;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Data.Xml.Dom;
using Windows.Web.Http;
using Windows.Web.Http.Filters;

using Certificate = Windows.Security.Cryptography.Certificates.Certificate;
using Buffer = Windows.Storage.Streams.Buffer;

namespace MelriMex
{
    /// <summary>
    /// Every CCC post made over a separate connection is checked against the public key of
    /// mServerCert, so snxConnect must set that field before any cccPost runs.
    /// </summary>
    internal sealed class CccSession
    {
#pragma warning disable 414
        /// <summary>
        /// Keys of mConfig (filled from attributes of the profile XML root element) and, through
        /// siteKey, suffixes of the per-site entries saved in Local.
        /// </summary>
        internal const string NAME                  = "name";
        internal const string GUID                  = "guid";
        internal const string CN                    = "cn";
        internal const string FINGERPRINT           = "fingerprint";
        internal const string CHAIN                 = "chain";
        internal const string POLICY_ID             = "id";
        internal const string RANGE                 = "range";
        internal const string ROUTEALL              = "routeall";
        internal const string AUTH                  = "auth";
        internal const string REGKEY                = "regkey";
        internal const string P12FILE               = "p12file";
        internal const string P12PASS               = "p12pass";
        internal const string SSO                   = "sso";
        internal const string LOWCOST               = "lowcost";
        internal const string TIMEOUT               = "timeout";
        internal const string OFFICEMODE            = "officemode";
        internal const string ACTIVEKEY             = "activekey";
        internal const string ACTIVEKEYEXPIRATION   = "activekeyexpiration";
        internal const string SESSIONID             = "sessionid";
        internal const string USER                  = "user";
        internal const string RENEWALTHRESHOLD      = "renewalthreshold";
        internal const string PORT                  = "port";
        internal const string DEBUG                 = "debug";

        /// <summary>
        /// SNX frame types, written as the second big-endian UInt32 of the 8-byte frame header that
        /// follows the payload length.
        /// </summary>
        internal const UInt32 SNX_CONTROL           = 0x1;
        internal const UInt32 SNX_DATA              = 0x2;
        internal const UInt32 SNX_HEADER_LEN        = 8;

        /// <summary>
        /// Seconds before active key expiry at which needAuth starts returning true; for example, a
        /// key that expires at 12:00:00 triggers re-authentication from 11:55:00.
        /// </summary>
        internal const UInt32 REAUTH_PERIOD         = 300; // 5 min

        /// <summary>
        /// Days before certificate expiry at which renewal is offered, unless the gateway's client
        /// settings or the saved site value give another threshold.
        /// </summary>
        internal const Int32 DEFAULT_RENEWAL_THRESHOLD = 60; // days
        /// <summary>
        /// Upper bound on the recursive retries of cccPost and on the socket reconnects it makes to
        /// avoid bad local ports.
        /// </summary>
        internal const Int32 MAX_CCC_POST_RETRIES = 10;
        /// <summary>
        /// A registration key longer than this is refused by enrollForCert without contacting the
        /// gateway.
        /// </summary>
        internal const Int32 MAX_REGKEY_LENGTH = 15;

        /// <summary>
        /// Longest user name, password, response or certificate password accepted from a prompt;
        /// longer input is prompted again with an ILLEGAL_INPUT error.
        /// </summary>
        internal const Int32 MAX_RESPONSE_INPUT_LEN = 1024;

        /// <summary>
        /// Compared with the HResult of exceptions thrown by the HttpClient path of cccPost to
        /// decide whether to retry the post.
        /// </summary>
        internal const Int32 CONNECTION_REJECTED = -2146233088;

        /// <summary>
        /// Authentication method choices. The one-letter code is what gets stored and compared in
        /// mAuth, and the display key is a resource name.
        /// </summary>
        internal sealed class AuthMethod
        {
            /// <summary>
            /// Static counter that gives each instance its index in declaration order, starting at
            /// 0.
            /// </summary>
            private static UInt32 current = 0;
            /// <summary>
            /// Every instance in declaration order, including the hidden ones; at() indexes into
            /// this list.
            /// </summary>
            private static readonly List<AuthMethod> all = new List<AuthMethod>();
            public readonly UInt32 index;
            private readonly string display;
            public readonly string code;
            public readonly bool visible;

            /// <summary>
            /// Runs only from the static field initialisers below, so index equals the position in
            /// all.
            /// </summary>
            private AuthMethod(String display, String code, Boolean visible = true)
            {
                index = current++;
                this.display = display;
                this.code = code;
                this.visible = visible;
                all.Add(this);
            }

            /// <summary>
            /// Returns the method at a position in declaration order; an index of 8 or more throws
            /// because only eight instances exist.
            /// </summary>
            public static AuthMethod at(UInt32 ind)
            {
                return all.ToArray()[ind];
            }

            /// <summary>
            /// The six visible methods are declared first, so the index chosen in the list from
            /// allDisplay equals the index passed to at(); hidden methods must stay after them.
            /// </summary>
            public readonly static AuthMethod USER_PASS           = new AuthMethod("USER_PASS",           "p", true);
            public readonly static AuthMethod CERTIFICATE_UNPROTECTED = new AuthMethod("CERTIFICATE",     "u", true);
            public readonly static AuthMethod CERTIFICATE_TOKEN   = new AuthMethod("CERTIFICATE_TOKEN",   "t", true);
            public readonly static AuthMethod PIN_PAD             = new AuthMethod("PIN_PAD",             "i", true);
            public readonly static AuthMethod KEY_FOB             = new AuthMethod("KEY_FOB",             "k", true);
            public readonly static AuthMethod CHAL_RESP           = new AuthMethod("CHAL_RESP",           "r", true);
            /// <summary>
            /// Hidden methods have an empty display key and never appear in the prompt list; they
            /// are reached only by a stored or configured code.
            /// </summary>
            public readonly static AuthMethod CERTIFICATE_PROTECTED = new AuthMethod("",                  "c", false);
            public readonly static AuthMethod SNX_PORTAL          = new AuthMethod("",                    "s", false);

            /// <summary>
            /// An empty display key returns "" without a resource lookup; otherwise the key is
            /// resolved through the shared resource loader.
            /// </summary>
            public string getDisplay()
            {
                if (display == "")
                    return "";
                return loader.GetString(display);
            }

            /// <summary>
            /// Builds the labels for the authentication prompt, in declaration order and without
            /// the hidden methods.
            /// </summary>
            public static List<string> allDisplay()
            {
                List<string> ls = new List<string>();
                foreach (AuthMethod am in all)
                {
                    if (am.visible)
                        ls.Add(am.getDisplay());
                }
                return ls;
            }

            /// <summary>
            /// True for the three certificate codes ("c", "u", "t"); auth uses this to pick the
            /// certificate request and to fail on the first rejection instead of asking again.
            /// </summary>
            public static bool isCertificateAuth(string auth)
            {
                return auth == CERTIFICATE_PROTECTED.code || auth == CERTIFICATE_UNPROTECTED.code || auth == CERTIFICATE_TOKEN.code;
            }
        }

        /// <summary>
        /// Gateway host name, taken from the constructor argument and used for the socket,
        /// enrollment and the certificate URL.
        /// </summary>
        internal string mServer;
        internal string mPort;
        /// <summary>
        /// Connect timeout in milliseconds; the profile's timeout attribute is given in seconds and
        /// multiplied by 1000.
        /// </summary>
        internal int    mTimeout = 30000;
        /// <summary>
        /// Site name from the profile (or the generated "_&lt;id&gt;_&lt;server&gt;" default);
        /// prefix of every saved site key and base name of the ".p12" file.
        /// </summary>
        internal string mName;
        internal string mCertUrl;
        /// <summary>
        /// Session cookie returned by CCC auth (or, for the portal method, given as the password);
        /// sent in every SNX hello.
        /// </summary>
        internal string mActiveKey;
        /// <summary>
        /// EPOCH as the initial value makes sessionExpired and needAuth true until an expiry is
        /// loaded or received.
        /// </summary>
        internal DateTime mActiveKeyExpiration = EPOCH;
        internal DateTime mReauthTime = EPOCH;
        internal string mAuth;
        internal string mSessionId;
        /// <summary>
        /// Serialized OM set from the last hello_reply; parsed again for the address, DNS suffix
        /// and DNS servers when a hello_again arrives.
        /// </summary>
        internal string mOfficeMode;
        /// <summary>
        /// Route list handed to the VPN platform; null until handleRange or createRoutes runs,
        /// which snxConnect uses to detect a reloaded app.
        /// </summary>
        internal List<VpnRoute> mRoutes;
        /// <summary>
        /// Registration key from the profile, kept only for certificate methods and cleared after
        /// its single enrollment in snxConnect.
        /// </summary>
        internal string mRegKey;
        internal bool mIsSingleSignOn = false;
        /// <summary>
        /// Credentials picked by the platform; usernameAuth reuses a non-null value and then clears
        /// it so a retry asks again.
        /// </summary>
        internal VpnPickedCredential mCreds;
        internal bool mOptimizeForLowCostNetwork = true;
        /// <summary>
        /// Last user name or certificate identity (see getCertId); used as the default in prompts
        /// and to preselect a certificate.
        /// </summary>
        internal string mUser;
        /// <summary>
        /// Local socket address of the last connection; a change marks a new network and it is sent
        /// as physical_ip and source_ip.
        /// </summary>
        internal string mLocalAddress;
        /// <summary>
        /// Gateway address as text, converted in createRoutes so the gateway itself is kept out of
        /// the tunnel routes.
        /// </summary>
        internal string mRemoteAddress; // To identify network changes
        internal bool mLocationAwarenessEnabled;
        internal int mRenewalThreshold = DEFAULT_RENEWAL_THRESHOLD;

        /// <summary>
        /// Frame reassembly state; resetState puts it back to an empty buffer that waits for an
        /// 8-byte header.
        /// </summary>
        internal Buffer mPendingFrame = new Buffer(VpnPlugIn.MAX_PENDING_FRAME);
        internal UInt32 mPendingFrameType = 0;
        internal UInt32 mMissingLen = SNX_HEADER_LEN;
        internal bool   mReadingHeader = true;
        internal ConnectionState mState = ConnectionState.DISCONNECTED;
        internal int    mKeepAliveId = 0;

        /// <summary>
        /// Shared lookup for the localised strings used in prompts, errors and AuthMethod labels.
        /// </summary>
        internal static Windows.ApplicationModel.Resources.ResourceLoader loader =
                 new Windows.ApplicationModel.Resources.ResourceLoader("MelriMex/Resources");

        internal enum ConnectionState
        {
            DISCONNECTED,
            CONNECTED
        }

        /// <summary>
        /// Local ports on which the gateway closed the connection before answering; cccPost
        /// reconnects rather than reuse one of them.
        /// </summary>
        internal List<string> mBadPorts = new List<string>();

        /// <summary>
        /// Profile settings keyed by the constants above; XML attributes overwrite the defaults set
        /// in the constructor, and unknown attributes are kept too.
        /// </summary>
        internal Dictionary<string,string> mConfig = new Dictionary<string,string> ();

        /// <summary>
        /// Unix epoch in UTC; saved key expiry times are whole seconds counted from it.
        /// </summary>
        internal readonly static DateTime EPOCH =
            new DateTime (1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);

        /// <summary>
        /// Server certificate of the main SNX socket, set by snxConnect; compareServerCert checks
        /// every CCC connection against its public key.
        /// </summary>
        internal Certificate mServerCert = null;

        /// <summary>
        /// The xml argument must parse and have a root element, and a debug or timeout attribute
        /// that is not an integer throws from Int32.Parse.
        /// </summary>
        public CccSession (VpnChannel channel, string server, string xml)
        {
            UInt32 id = 0;

            if (channel != null)
            {
                // A null channel leaves id at 0 and, further on, makes promptUserForList return 0
                // instead of showing a prompt.
                id = channel.Id;
            }

            mConfig[PORT] = "443";
            mConfig[CN] = null;
            mConfig[FINGERPRINT] = null;
            // Default GUID and name, e.g. channel id 7 and server "gw" give "_7_gw"; a guid or
            // name attribute in the XML replaces them.
            mConfig[GUID] = "_" + id + "_" + server;
            mConfig[NAME] = "_" + id + "_" + server;

            mServer = server;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            foreach (IXmlNode node in doc.DocumentElement.Attributes)
            {
                XmlAttribute attr = (XmlAttribute) node;
                // Registration key and P12 data or password are logged as "***"; all other
                // attribute values are logged as given.
                bool secret = attr.Name == REGKEY || attr.Name == P12FILE || attr.Name == P12PASS;
                Log.el(channel, String.Format("'{0}': '{1}'", attr.Name, secret ? "***" : attr.Value));
                mConfig[attr.Name] = attr.Value;
            }

            if (mConfig.ContainsKey(DEBUG))
            {
                Log.setLevel(Int32.Parse(mConfig[DEBUG]));
            }

            if (mConfig.ContainsKey(TIMEOUT) && mConfig[TIMEOUT].Length > 0)
            {
                mTimeout = Int32.Parse(mConfig[TIMEOUT]) * 1000;
            }

            Log.dl(channel, "name: " + mConfig[NAME]);
            Log.dl(channel, "Guid: " + mConfig[GUID]);

            // mName must be set before the first siteLoad below, since every site key is built
            // from it.
            mPort = mConfig[PORT];
            mName = mConfig[NAME];

            if (mConfig.ContainsKey(LOWCOST))
                mOptimizeForLowCostNetwork =
                    mConfig[LOWCOST] != "false";

            if (mConfig.ContainsKey(SSO))
               mIsSingleSignOn = mConfig[SSO] == "true";

            // Assume we're reconnecting to the same gateway
            string gw_guid = siteLoad(GUID);

            if (mConfig[GUID] == gw_guid) // Yes
            {
                // A saved method takes precedence over the profile; the profile is used only when
                // nothing was saved, and the user is asked last.
                mAuth = siteLoad(AUTH);

                if (mAuth == null) // command line didn't specify
                {
                    if (mConfig.ContainsKey(AUTH) && mConfig[AUTH].Length > 0)
                    {
                        mAuth = mConfig[AUTH];
                    }
                    else
                    {
                        mAuth = promptUserForAuthMethod(channel);
                    }
                }

                // Restores the session left by the previous run; isReconnect and needAuth then
                // work from these values without a new login.
                mUser = siteLoad(USER);
                mActiveKey = siteLoad(ACTIVEKEY);
                mSessionId = siteLoad(SESSIONID);

                String expiration = siteLoad(ACTIVEKEYEXPIRATION);
                if (expiration != null)
                {
                    // Stored as whole seconds since EPOCH; e.g. "1000000" gives an expiry at
                    // EPOCH+1000000s and a reauth time 300 seconds earlier.
                    long expirationSeconds = Int64.Parse(expiration);
                    mActiveKeyExpiration = EPOCH.AddSeconds(expirationSeconds);
                    mReauthTime = EPOCH.AddSeconds(expirationSeconds - REAUTH_PERIOD);
                }

                mOfficeMode = siteLoad(OFFICEMODE);
            }
            else // New gateway - erase everything we knew
            {
                Log.wl(channel, String.Format("new site Guid {0} (was {1})",
                    mConfig[GUID], gw_guid == null ? "null" : gw_guid));
                // Clears every "<name>/..." entry and the "<name>.p12" file before saving the new
                // GUID, so nothing from the previous gateway survives.
                siteDelete();
                siteSave(GUID, mConfig[GUID]);

                if (!mConfig.ContainsKey(AUTH) || mConfig[AUTH].Length <= 0)
                {
                    // A method chosen from the prompt is not saved here; auth saves mAuth only
                    // after a successful login.
                    mAuth = promptUserForAuthMethod(channel);
                }
                else
                {
                    mAuth = mConfig[AUTH];
                    siteSave(AUTH, mAuth);
                }

                // The registration key is ignored for non-certificate methods, so snxConnect will
                // enroll only when a certificate method is in use.
                if (mConfig.ContainsKey(REGKEY) && AuthMethod.isCertificateAuth(mAuth) && mConfig[REGKEY].Length > 0)
                {
                    mRegKey = mConfig[REGKEY];
                }

                // Support for P12 direct installation.

                if (mConfig.ContainsKey(P12FILE) && mConfig[P12FILE].Length > 0)
                {
                    string p12_file = mConfig[P12FILE];

                    string p12_password = promptUser(channel, loader.GetString("ENTER_CERT_PASSWORD"), loader.GetString("PASSWORD"), null, true, false);

                    if (p12_file.Length > 0 && p12_password.Length > 0)
                    {
                        Certificate cert = importP12FromB64(channel, p12_file, p12_password);
                        if (cert != null)
                        {
                            // The imported certificate's identity becomes the user so
                            // findCertForAuth selects it without asking.
                            mUser = getCertId(cert);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows one combo box and returns the selected index; without a channel it returns 0,
        /// which picks the first option.
        /// </summary>
        private uint promptUserForList(VpnChannel channel, string label, List<string> options)
        {
            if (channel == null)
                return 0;

            VpnCustomComboBox cb = new VpnCustomComboBox();
            cb.Label = label;
            cb.OptionsText = options;

            List<IVpnCustomPrompt> prompts = new List<IVpnCustomPrompt>();
            prompts.Add(cb);

            // Prompt the user.
            channel.RequestCustomPrompt(prompts);
            // The selection is read after RequestCustomPrompt returns, so the call is expected to
            // block until the user answers.
            return cb.Selected;
        }

        private string promptUserForAuthMethod(VpnChannel channel)
        {
            UInt32 auth = promptUserForList(channel, loader.GetString("SELECT_AUTH"), AuthMethod.allDisplay());
            // The index refers to the visible list, which matches AuthMethod.at because hidden
            // methods come last.
            return AuthMethod.at(auth).code;
        }

        /// <summary>
        /// Site entries are named "&lt;name&gt;/&lt;key&gt;"; with the default empty key this gives
        /// the "&lt;name&gt;/" prefix that siteDelete searches for.
        /// </summary>
        private string siteKey(String key = "")
        {
            return String.Format("{0}/{1}", mName, key);
        }

        private void siteSave(String key, String value)
        {
            Local.save(siteKey(key), value);
        }

        private string siteLoad(String key)
        {
            return Local.load(siteKey(key));
        }

        /// <summary>
        /// Saving null under each matching key is how entries are removed here; the enrolled ".p12"
        /// file is deleted as well.
        /// </summary>
        private void siteDelete()
        {
            foreach (String key in Local.matchPrefix(siteKey()))
            {
                Local.save(key, null);
            }
            deleteCert(mName);
        }

        /// <summary>
        /// Text fields such as passwords, usernames and registration keys pass through this before
        /// being put into CCC requests: UTF-8 bytes are scrambled by position, the byte order is
        /// reversed and the result is written as uppercase hex with no separators.
        /// </summary>
        private string encode(String s)
        {
            Byte[] str_bs = System.Text.Encoding.UTF8.GetBytes(s);

            for (int i=0; i<str_bs.Length; i++)
            {
                str_bs[i] = scramble(str_bs[i], i);
            }

            Array.Reverse(str_bs, 0, str_bs.Length);
            var hex = BitConverter.ToString(str_bs);
            return hex.Replace("-", "");
        }

        /// <summary>
        /// Undoes encode for server fields such as error_message, prompt and active_key; the hex
        /// must have an even number of digits.
        /// </summary>
        private string decode(String s)
        {
            Byte[] str_bs = Enumerable.Range(0, s.Length)
                     .Where(x => x % 2 == 0)
                     .Select(x => Convert.ToByte(s.Substring(x, 2), 16))
                     .ToArray();

            // Reversing before scrambling gives each byte the same position index it had when
            // encode scrambled it.
            Array.Reverse(str_bs, 0, str_bs.Length);

            for (int i=0; i<str_bs.Length; i++)
            {
                str_bs[i] = scramble(str_bs[i], i);
            }

            return System.Text.Encoding.UTF8.GetString(str_bs, 0, str_bs.Length);
        }

        // Field obfuscation key (placeholder)
        private static Byte[] scrambleKey = { 0x00 };
        /// <summary>
        /// XORs a byte with the key byte for its position, repeating the key; 255 is turned into 0
        /// before the XOR and a 0 result is turned into 255.
        /// </summary>
        private Byte scramble(Byte c, int i)
        {
            if (c == 255)
                c = 0;
            c ^= scrambleKey[i%scrambleKey.Length];
            if (c == 0)
                c = 255;
            return c;
        }

        /// <summary>
        /// Shows a label and one edit box, plus an optional confirmation box, check box and error
        /// box, in that order, and returns the edit box text.
        /// </summary>
        private string promptUser (VpnChannel channel, string prompt, string response, string defaultText, bool noEcho, bool confirm, string error = null, VpnCustomCheckBox checkbox = null)
        {
            // Create a text box for the message.
            VpnCustomTextBox txBox = new VpnCustomTextBox();
            txBox.Bordered = false;
            txBox.Label = prompt;

            VpnCustomEditBox ebox = new VpnCustomEditBox();
            ebox.NoEcho = noEcho;
            ebox.Label = response;

            // Only the first prompt gets the default text; a mismatch retry passes null so the
            // user starts over.
            if (defaultText != null)
            {
                ebox.DefaultText = defaultText;
            }

            List<IVpnCustomPrompt> prompts = new List<IVpnCustomPrompt>();

            prompts.Add(txBox);
            prompts.Add(ebox);

            VpnCustomEditBox cBox = null;

            if (confirm)
            {
                cBox = new VpnCustomEditBox();
                cBox.NoEcho = noEcho;
                cBox.Label = response;
                prompts.Add(cBox);
            }

            if (checkbox != null)
            {
                prompts.Add(checkbox);
            }

            if (error != null)
            {
                VpnCustomErrorBox eb = new VpnCustomErrorBox();
                eb.Label = error;
                prompts.Add(eb);
            }

            // Prompt the user.
            channel.RequestCustomPrompt(prompts);

            // When the two entries differ, the same prompt is shown again with "<response label>
            // mismatch" as the error until they match.
            if (confirm && ebox.Text != cBox.Text)
            {
                return promptUser (channel, prompt, response, null, noEcho, confirm, response + " mismatch", checkbox);
            }

            return ebox.Text;
        }

        /// <summary>
        /// Shows a message with an optional check box that starts checked; returns its final state,
        /// or false when no check box was asked for.
        /// </summary>
        private bool notifyUser (VpnChannel channel, string notification, string checkboxText = null)
        {
            VpnCustomTextBox txBox = new VpnCustomTextBox();
            txBox.Bordered = false;
            txBox.Label = notification;

            List<IVpnCustomPrompt> prompts = new List<IVpnCustomPrompt>();
            prompts.Add(txBox);

            VpnCustomCheckBox cBox = null;
            if (checkboxText != null)
            {
                cBox = new VpnCustomCheckBox();
                cBox.Label = checkboxText;
                cBox.InitialCheckState = true;
                prompts.Add(cBox);
            }

            channel.RequestCustomPrompt(prompts);

            return cBox != null && cBox.Checked;
        }

        /// <summary>
        /// Builds the MultiChallange request that answers a "continue" status, tying the user's
        /// response to the auth session id.
        /// </summary>
        private string challengeResponseAuth(VpnChannel channel, string session_id, string prompt)
        {
            // Without a channel this fixed response is sent instead of prompting.
            String response = "aaaa";

            if (channel != null)
            {
                response = promptUser(channel, prompt, loader.GetString("RESPONSE"), null, true, false);
                // Input over 1024 characters is refused and the prompt is repeated with the
                // ILLEGAL_INPUT error.
                while (response.Length > MAX_RESPONSE_INPUT_LEN)
                {
                    response = promptUser(channel, prompt, loader.GetString("RESPONSE"), null, true, false,
                        loader.GetString("ILLEGAL_INPUT"));
                }
            }

            return "(CCCclientRequest\n" +
                   "\t:RequestHeader (\n" +
                   "\t\t:id (1)\n" +
                   "\t\t:type (MultiChallange)\n" +
                   "\t\t:session_id ()\n" +
                   "\t)\n" +
                   "\t:RequestData (\n" +
                   "\t\t:client_type (\"TRAC\")\n" +
                   "\t\t:auth_session_id (" + session_id + ")\n" +
                   "\t\t:user_input (" + encode(response) + ")\n" +
                   "\t)\n" +
                   ")\n";
        }

        /// <summary>
        /// Returns the client_logging_data block included in the UserPass and CertAuth requests,
        /// describing the app version, device and network adapter.
        /// </summary>
        private string clientLoggingData(VpnChannel channel)
        {
            PackageVersion version = Package.Current.Id.Version;
            ConnectionProfile profile = NetworkInformation.GetInternetConnectionProfile();
            EasClientDeviceInformation device = new EasClientDeviceInformation();

            return "\t\t:client_logging_data (\n" +
                   "\t\t\t:client_name (\"" + loader.GetString("PROD_NAME") + "\")\n" +
                   "\t\t\t:client_ver (\"" + version.Major + "." + version.Minor + "." + version.Build + "." + version.Revision + "\")\n" +
                   "\t\t\t:client_build_number (\"100\")\n" +
                   "\t\t\t:os_name (\"" + device.OperatingSystem + "\")\n" +
                   "\t\t\t:os_version (\"8.1\")\n" +
                   "\t\t\t:device_type (\"" + device.SystemProductName + "\")\n" +
                   "\t\t\t:hardware_model (\"" + device.SystemSku + "\")\n" +
                   "\t\t\t:machine_name (\"" + device.FriendlyName + "\")\n" +
                   "\t\t\t:device_id (\"" + profile.NetworkAdapter.NetworkAdapterId + "\")\n" +
                   "\t\t\t:mac_address (\"00:00:00:00:00:00\")\n" +
                   "\t\t\t:physical_ip (" + mLocalAddress + ")\n" +
                   "\t\t\t:security_blades ()\n" +
                   "\t\t\t:is_compliant (\"N/A\")\n" +
                   "\t\t)\n";
        }

        /// <summary>
        /// Builds the UserPass request; with withPassword false (challenge-response) only a
        /// username is prompted for and the password field is sent empty.
        /// </summary>
        private string usernameAuth(VpnChannel channel, bool withPassword, string error)
        {
            String user = "aa";
            String password = "aaaa";

            if (channel != null)
            {
                if (withPassword)
                {
                    // PIN pad maps to username plus OTP PIN, key fob to username, password and
                    // PIN, and every other method to a plain username and password.
                    VpnCredentialType credType = VpnCredentialType.UsernamePassword;
                    if (mAuth == AuthMethod.PIN_PAD.code)
                    {
                        credType = VpnCredentialType.UsernameOtpPin;
                    }
                    else if (mAuth == AuthMethod.KEY_FOB.code)
                    {
                        credType = VpnCredentialType.UsernamePasswordAndPin;
                    }

                    // Credentials already picked in snxConnect are reused here; the non-null error
                    // tells the platform this is a retry.
                    if (mCreds == null)
                    {
                        mCreds = channel.RequestCredentials(credType, error != null, mIsSingleSignOn, null);
                    }

                    user = mCreds.PasskeyCredential.UserName;
                    password = mCreds.PasskeyCredential.Password;

                    if (mAuth == AuthMethod.KEY_FOB.code)
                    {
                        // For key fob the extra PIN is appended to the password, e.g. password
                        // "abc" and PIN "1234" are sent as "abc1234".
                        password += mCreds.AdditionalPin;
                    }

                    if (user.Length > MAX_RESPONSE_INPUT_LEN || password.Length > MAX_RESPONSE_INPUT_LEN)
                    {
                        // Cleared before recursing so the retry asks the platform again, this time
                        // with ILLEGAL_INPUT as the error.
                        mCreds = null;
                        return usernameAuth(channel, withPassword, loader.GetString("ILLEGAL_INPUT"));
                    }

                    // Cleared after each use so a rejected login asks again rather than resending
                    // the same credentials.
                    mCreds = null;
                }
                else
                {
                    user = promptUser(channel, loader.GetString("ENTER_USERNAME"), loader.GetString("USERNAME"), mUser, false, false);
                    while (user.Length > MAX_RESPONSE_INPUT_LEN)
                    {
                        user = promptUser(channel, loader.GetString("ENTER_USERNAME"), loader.GetString("USERNAME"), mUser, false, false,
                            loader.GetString("ILLEGAL_INPUT"));
                    }
                }
            }

            // The name is kept even before the gateway accepts it; auth clears the saved USER on
            // failure and saves it on success.
            mUser = user;

            return "(CCCclientRequest\n" +
                   "\t:RequestHeader (\n" +
                   "\t\t:id (2)\n" +
                   "\t\t:type (UserPass)\n" +
                   "\t\t:session_id ()\n" +
                   "\t)\n" +
                   "\t:RequestData (\n" +
                   "\t\t:client_type (\"TRAC\")\n" +
                   clientLoggingData(channel) +
                   "\t\t:username (" + encode(user) + ")\n" +
                   "\t\t:password (" + (withPassword ? encode(password) : "") + ")\n" +
                   "\t)\n" +
                   ")\n";
        }

        /// <summary>
        /// Finds or enrolls the client certificate, offers renewal when it is close to expiry, asks
        /// the platform for matching credentials and sets mUser to its identity.
        /// </summary>
        private Certificate getCertForAuth(VpnChannel channel)
        {
            Certificate cert = findCertForAuth(channel);

            String threshold = siteLoad(RENEWALTHRESHOLD);
            // The saved threshold comes from a previous handleSettings; otherwise the 60-day
            // default applies.
            mRenewalThreshold = threshold != null ? Int32.Parse(threshold) : DEFAULT_RENEWAL_THRESHOLD;

            // Renewal is offered only for a currently valid, non-smart-card certificate on a fresh
            // login, not on a reconnect within the session.
            if (cert != null && mAuth != AuthMethod.CERTIFICATE_TOKEN.code && !isReconnect() && cert.ValidTo > DateTimeOffset.Now)
            {
                // With a 60-day threshold, a certificate that expires in 45 days is offered
                // renewal and one that expires in 90 days is not; only certificates imported here
                // carry the "cpvpn:" name.
                if (cert.ValidTo < DateTimeOffset.Now.AddDays(mRenewalThreshold) && cert.FriendlyName.StartsWith("cpvpn:"))
                {
                    if (notifyUser(channel, loader.GetString("CERT_EXPIRES_ON") + " " + cert.ValidTo + ".", loader.GetString("RENEW_NOW")))
                    {
                        Certificate renewed = renewToCertStore(channel, mName, mServer);
                        if (renewed != null)
                        {
                            notifyUser(channel, loader.GetString("RENEW_SUCCEEDED"));
                            cert = renewed;
                        }
                    }
                }
            }

            // A smart-card method with no matching card certificate fails at once rather than
            // falling back to enrollment.
            if (cert == null && mAuth == AuthMethod.CERTIFICATE_TOKEN.code)
            {
                throw new Exception(loader.GetString("SMARTCARD_ERROR"));
            }

            // Smart card logon certificate
            if (mAuth != AuthMethod.CERTIFICATE_TOKEN.code && cert != null && cert.EnhancedKeyUsages.Contains("1.3.6.1.4.1.311.20.2.2"))
            {
                mAuth = AuthMethod.CERTIFICATE_TOKEN.code;
            }

            if (channel != null)
            {
                int attempts = 0;
                // Keeps asking for a registration key until enrollment returns a certificate;
                // every attempt after the first shows ENROLL_ERROR.
                while (cert == null)
                {
                    String error = attempts == 0 ? null : loader.GetString("ENROLL_ERROR");
                    String regKey = promptUser(channel, loader.GetString("ENTER_REGKEY"), loader.GetString("REGKEY"), null, false, false, error);
                    cert = enrollToCertStore(channel, mName, mServer, regKey);
                    attempts++;
                }

                VpnCredentialType credType = VpnCredentialType.UnProtectedCertificate;
                if (mAuth == AuthMethod.CERTIFICATE_PROTECTED.code)
                {
                    credType = VpnCredentialType.ProtectedCertificate;
                }
                else if (mAuth == AuthMethod.CERTIFICATE_TOKEN.code)
                {
                    credType = VpnCredentialType.SmartCard;
                }

                // The credential result is not used; the call lets the platform present the
                // certificate or ask for its PIN before the TLS handshake.
                channel.RequestCredentials(credType, false, mIsSingleSignOn, cert);
            }

            mUser = getCertId(cert);
            return cert;
        }

        /// <summary>
        /// The CertAuth request has no credentials in its body; identity comes from the client
        /// certificate that cccPost presents.
        /// </summary>
        private string certAuth(VpnChannel channel)
        {
            return "(CCCclientRequest\n" +
                   "\t:RequestHeader (\n" +
                   "\t\t:id (1)\n" +
                   "\t\t:type (CertAuth)\n" +
                   "\t\t:session_id ()\n" +
                   "\t)\n" +
                   "\t:RequestData (\n" +
                   "\t\t:client_type (\"TRAC\")\n" +
                   clientLoggingData(channel) +
                   "\t)\n" +
                   ")\n";
        }

        /// <summary>
        /// Extracts the certificate from an enrollment or renewal response: with error_code "0" the
        /// hex "binary" field is decoded and its byte order reversed; any other code gives null.
        /// </summary>
        private Byte[] getCert(string resp)
        {
            SetLite responseData = SetLite.parse(resp).getSet("ResponseData");
            String errorCode = responseData.getSet("error_code").asString();

            if (errorCode == "0")
            {
                String hex = responseData.getSet("binary").asString();
                Byte[] cert = Enumerable.Range(0, hex.Length)
                         .Where(x => x % 2 == 0)
                         .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                         .ToArray();
                Array.Reverse(cert, 0, cert.Length);
                return cert;
            }

            return null;
        }

        /// <summary>
        /// Request that exchanges a registration key for a PKCS#12 protected by the given password;
        /// both values are encoded.
        /// </summary>
        private string certEnrollment(string regKey, string password)
        {
            return "(CCCclientRequest\n" +
                   "\t:RequestHeader (\n" +
                   "\t\t:id (5)\n" +
                   "\t\t:session_id ()\n" +
                   "\t\t:type (CertEnrollmentRequest)\n" +
                   "\t\t:protocol_version (100)\n" +
                   "\t)\n" +
                   "\t:RequestData (\n" +
                   "\t\t:regkey (\"" + encode(regKey) + "\")\n" +
                   "\t\t:password (\"" + encode(password) + "\")\n" +
                   "\t)\n" +
                   ")\n";
        }

        private Byte[] enrollForCert(VpnChannel channel, string server, string regKey, string password)
        {
            // A key longer than 15 characters returns null at once, which getCertForAuth treats as
            // a failed attempt and prompts again.
            if (regKey.Length > MAX_REGKEY_LENGTH)
            {
                return null;
            }

            String response = cccPost(channel, certEnrollment(regKey, password));
            return getCert(response);
        }

        /// <summary>
        /// Writes the enrolled PKCS#12 bytes to the named file in the local folder, replacing any
        /// old file; returns false when the gateway sent no certificate.
        /// </summary>
        private bool enrollForP12(VpnChannel channel, string server, string regKey, string p12, string password)
        {
            Byte[] cert = enrollForCert(channel, server, regKey, password);
            if (cert == null)
            {
                return false;
            }

            StorageFile file = AsyncHelper.it<StorageFile>(Local.folder().CreateFileAsync(p12, CreationCollisionOption.ReplaceExisting));
            FileIO.WriteBytesAsync(file, cert).AsTask().Wait();
            return true;
        }

        /// <summary>
        /// Chooses the PKCS#12 password, enrolls into "&lt;name&gt;.p12" and imports that file,
        /// returning the stored certificate or null.
        /// </summary>
        public Certificate enrollToCertStore(VpnChannel channel, string name, string server, string regKey)
        {
            String password;

            // For the password-protected method the user picks the password and must type it
            // twice; otherwise a random 32-byte Base64 password is generated and saved so renewal
            // can reuse it.
            if (mAuth == AuthMethod.CERTIFICATE_PROTECTED.code)
            {
                password = promptUser(channel, loader.GetString("SELECT_CERT_PASSWORD"), loader.GetString("PASSWORD"), null, true, true);
                while (password.Length > MAX_RESPONSE_INPUT_LEN)
                {
                    password = promptUser(channel, loader.GetString("SELECT_CERT_PASSWORD"), loader.GetString("PASSWORD"), null, true, true,
                        loader.GetString("ILLEGAL_INPUT"));
                }
            }
            else
            {
                password = CryptographicBuffer.EncodeToBase64String(CryptographicBuffer.GenerateRandom(32));
                siteSave(P12PASS, password);
            }

            if (!enrollForP12(channel, server, regKey, name + ".p12", password))
            {
                return null;
            }

            return importP12(channel, name + ".p12", password);
        }

        /// <summary>
        /// Renews the certificate held in "&lt;name&gt;.p12" and imports the result; the user is
        /// asked for the password only when none was saved at enrollment.
        /// </summary>
        public Certificate renewToCertStore(VpnChannel channel, string name, string server)
        {
            String password = siteLoad(P12PASS);
            if (password == null)
            {
                password = promptUser(channel, loader.GetString("ENTER_CERT_PASSWORD"), loader.GetString("PASSWORD"), null, true, false);
            }

            if (!renewP12(channel, server, name + ".p12", password))
            {
                return null;
            }
            return importP12(channel, name + ".p12", password);
        }

        /// <summary>
        /// Any failure, such as a missing file, is ignored, so calling it for a site that never
        /// enrolled does nothing.
        /// </summary>
        public void deleteCert(string name)
        {
            try
            {
                StorageFile file = AsyncHelper.it<StorageFile>(Local.folder().GetFileAsync(name + ".p12"));
                file.DeleteAsync().AsTask().Wait();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds "Subject (Issuer - serial)" with the serial bytes reversed and shown as
        /// space-separated hex pairs; this string is stored as mUser and matched in
        /// findCertForAuth.
        /// </summary>
        private string getCertId(Certificate cert)
        {
            if (cert == null)
            {
                return null;
            }

            Byte[] serial = new Byte[cert.SerialNumber.Length];
            // The serial is copied before reversing so the certificate's own SerialNumber property
            // value is left as it was.
            Array.Copy(cert.SerialNumber, serial, cert.SerialNumber.Length);
            Array.Reverse(serial, 0, serial.Length);
            String serialHex = BitConverter.ToString(serial).Replace("-", " ");
            return cert.Subject + " (" + cert.Issuer + " - " + serialHex + ")";
        }

        /// <summary>
        /// Searches all certificate stores, narrowing to smart card logon certificates for the
        /// token method; a single token certificate is returned without asking.
        /// </summary>
        public Certificate findCertForAuth(VpnChannel channel)
        {
            CertificateQuery query = new CertificateQuery();
            IReadOnlyList<Certificate> certs = AsyncHelper.it<IReadOnlyList<Certificate>>(CertificateStores.FindAllAsync(query));

            if (mAuth == AuthMethod.CERTIFICATE_TOKEN.code)
            {
                List<Certificate> tokenCerts = new List<Certificate>();
                foreach (Certificate cert in certs)
                {
                    if (cert.EnhancedKeyUsages.Contains("1.3.6.1.4.1.311.20.2.2"))
                    {
                        tokenCerts.Add(cert);
                    }
                }
                certs = tokenCerts;

                if (certs.Count == 1)
                {
                    return certs[0];
                }
            }

            if (certs.Count > 0)
            {
                List<string> certIds = new List<string>();
                foreach (Certificate cert in certs)
                {
                    String certId = getCertId(cert);
                    // A certificate whose identity equals the saved user is chosen silently, so
                    // the list is shown only when none matches.
                    if (mUser != null && mUser == certId)
                    {
                        return cert;
                    }
                    certIds.Add(certId);
                }

                if (mAuth != AuthMethod.CERTIFICATE_TOKEN.code)
                {
                    // The extra "enroll" entry sits after the certificates, so choosing it gives
                    // an index equal to certs.Count and a null result, which leads getCertForAuth
                    // to enroll.
                    certIds.Add(loader.GetString("ENROLL_CERT"));
                }

                UInt32 selected = promptUserForList(channel, loader.GetString("SELECT_CERT"), certIds);
                if (selected < certs.Count)
                {
                    return certs[(int) selected];
                }
            }

            return null;
        }

        /// <summary>
        /// Serialises the current PKCS#12 as hex after reversing its bytes, mirroring the reversal
        /// getCert applies to server data; the caller's array is reversed in place.
        /// </summary>
        private string certRenewal(Byte[] binary, string password)
        {
            Array.Reverse(binary, 0, binary.Length);
            String hex = BitConverter.ToString(binary);
            hex = hex.Replace("-", "");

            return "(CCCclientRequest\n" +
                   "\t:RequestHeader (\n" +
                   "\t\t:id (5)\n" +
                   "\t\t:session_id ()\n" +
                   "\t\t:type (CertRenewalRequest)\n" +
                   "\t\t:protocol_version (100)\n" +
                   "\t )\n" +
                   "\t:RequestData (\n" +
                   "\t\t:binary (\"" + hex + "\")\n" +
                   "\t\t:password (\"" + encode(password) + "\")\n" +
                   "\t )\n" +
                   ")\n";
        }

        private Byte[] renewCert(VpnChannel channel, string server, Byte[] binary, string password)
        {
            String response = cccPost(channel, certRenewal(binary, password));
            return getCert(response);
        }

        /// <summary>
        /// Posts the bytes of the current file for renewal and overwrites the file only when the
        /// gateway returns new data; returns whether that happened.
        /// </summary>
        private bool renewP12(VpnChannel channel, string server, string p12, string password)
        {
            Byte[] current = Local.getFileBuffer(p12).ToArray();
            Byte[] renewed = renewCert(channel, server, current, password);

            if (renewed != null)
            {
                StorageFile file = AsyncHelper.it<StorageFile>(Local.folder().CreateFileAsync(p12, CreationCollisionOption.ReplaceExisting));
                FileIO.WriteBytesAsync(file, renewed).AsTask().Wait();
            }
            return renewed != null;
        }

        /// <summary>
        /// Imports Base64 PKCS#12 data as non-exportable, removing expired certificates, then looks
        /// it up by a fresh "cpvpn:&lt;UTC time&gt;" friendly name; any failure is logged and gives
        /// null.
        /// </summary>
        public Certificate importP12FromB64(VpnChannel channel, string p12_b64, string p12_password)
        {
            try
            {
                KeyProtectionLevel protection = KeyProtectionLevel.NoConsent;
                // Only the password-protected method asks for consent with a password when the key
                // is used.
                if (mAuth == AuthMethod.CERTIFICATE_PROTECTED.code)
                {
                    protection = KeyProtectionLevel.ConsentWithPassword;
                }

                String friendlyName = "cpvpn:" + DateTime.UtcNow.ToString();

                CertificateEnrollmentManager.ImportPfxDataAsync(p12_b64, p12_password, ExportOption.NotExportable,
                    protection, InstallOptions.DeleteExpired, friendlyName).AsTask().Wait();

                CertificateQuery query = new CertificateQuery();
                query.FriendlyName = friendlyName;
                IReadOnlyList<Certificate> certs = AsyncHelper.it<IReadOnlyList<Certificate>>(CertificateStores.FindAllAsync(query));
                // The just-used friendly name is queried so the certificate that was imported is
                // the one returned.
                return certs[0];
            }
            catch (Exception e)
            {
                Log.el(channel, e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Reads a local file and passes its contents as Base64 to importP12FromB64.
        /// </summary>
        public Certificate importP12(VpnChannel channel, string p12_file, string p12_password)
        {
            IBuffer buffer = Local.getFileBuffer(p12_file);
            String p12_b64 = CryptographicBuffer.EncodeToBase64String(buffer);
            return importP12FromB64(channel, p12_b64, p12_password);
        }

        /// <summary>
        /// Builds the ClientSettings request, sending the id of the saved range policy as the
        /// current version, or an empty id when no range was saved yet.
        /// </summary>
        private string settings(string session_id)
        {
            String policyId = "";
            String range = siteLoad(RANGE);

            if (range != null && range != "")
            {
                policyId = SetLite.parse(range).getSet(POLICY_ID).asString();
            }

            return "(CCCclientRequest\n" +
                   "\t :RequestHeader (\n" +
                   "\t\t :id (3)\n" +
                   "\t\t :session_id (" + session_id + ")\n" +
                   "\t\t :type (ClientSettings)\n" +
                   "\t\t :protocol_version (100)\n" +
                   "\t )\n" +
                   "\t :RequestData (ClientSettings\n" +
                   "\t\t :requested_policies_and_current_versions (\n" +
                   "\t\t\t :range (" + policyId + ")\n" +
                   "\t\t\t :nemo_client_1 ()\n" +
                   "\t\t )\n" +
                   "\t )\n" +
                   ")\n";
        }

        /// <summary>
        /// Increments the keepalive id, wrapping at 2,000,000,000 so it stays within Int32; the
        /// first message carries id 1.
        /// </summary>
        public string snxKeepAlive()
        {
            mKeepAliveId = (mKeepAliveId + 1) % 2000000000;
            return "(keepalive\n" +
                   "    :id (" + mKeepAliveId + ")\n" +
                   ")\n";
        }

        /// <summary>
        /// A null address is read from the saved office-mode set; the portal method gets the older
        /// version 1 hello instead.
        /// </summary>
        public string snxHello(string officeModeIP)
        {
            if (officeModeIP == null)
            {
                officeModeIP = SetLite.parse(mOfficeMode).getSet("ipaddr").asString();
            }

            if (mAuth == AuthMethod.SNX_PORTAL.code)
            {
                return oldSnxHello(officeModeIP);
            }

            return "(client_hello\n" +
                   "   :client_version (2)\n" +
                   "   :protocol_version (2)\n" +
                   "   :cookie (" + mActiveKey + ")\n" +
                   "   :OM (\n" +
                   "       :ipaddr (" + officeModeIP + ")\n" +
                   "       :keep_address (true)\n" +
                   "   )\n" +
                   "   :optional (\n" +
                   "       :client_type (4)\n" +
                   "       :policy_components (\n" +
                   "           :component (range)\n" +
                   "       )\n" +
                   "   )\n" +
                   ")\n";
        }

        /// <summary>
        /// Version 1 hello used with the portal method; it does not ask to keep the previous
        /// office-mode address.
        /// </summary>
        private string oldSnxHello(string officeModeIP)
        {
            return "(client_hello\n" +
                   "   :client_version (1)\n" +
                   "   :protocol_version (1)\n" +
                   "   :protocol_minor_version (1)\n" +
                   "   :OM (\n" +
                   "       :ipaddr (" + officeModeIP + ")\n" +
                   "       :keep_address (false)\n" +
                   "   )\n" +
                   "   :cookie (" + mActiveKey + ")\n" +
                   ")\n";
        }

        /// <summary>
        /// First CCC request of a login; its response carries the path used to build mCertUrl.
        /// </summary>
        private string hello()
        {
            return "(CCCclientRequest\n" +
                   "    :RequestHeader (\n" +
                   "        :id (0)\n" +
                   "        :type (ClientHello)\n" +
                   "    )\n" +
                   "    :RequestData (\n" +
                   "        :client_info (\n" +
                   "            :client_type (TRAC)\n" +
                   "            :client_version (1)\n" +
                   "        )\n" +
                   "    )\n" +
                   ")\n";
        }

        /// <summary>
        /// Asks the gateway whether the current source address is inside its network; see
        /// locationAwareness.
        /// </summary>
        private string location()
        {
            return "(CCCclientRequest\n" +
                   "\t :RequestHeader (\n" +
                   "\t\t :id (6)\n" +
                   "\t\t :session_id ()\n" +
                   "\t\t :type (LocationAwareness)\n" +
                   "\t\t :protocol_version (100)\n" +
                   "\t )\n" +
                   "\t :RequestData (\n" +
                   "\t\t:source_ip (" + mLocalAddress + ")\n" +
                   "\t )\n" +
                   ")\n";
        }

        // Returns true if the server certificate is trusted by the system
        private bool connectSocket(VpnChannel channel, StreamSocket socket, bool checkTrusted)
        {
            if (checkTrusted)
            {
                try
                {
                    // A connect that does not finish within mTimeout milliseconds is reported as a
                    // COMException with the plugin's connect error code.
                    if (!socket.ConnectAsync(new HostName(mServer), mPort, SocketProtectionLevel.Ssl).AsTask().Wait(mTimeout))
                    {
                        throw new COMException(loader.GetString("CONN_TIMEOUT"), VpnPlugIn.CONNECT_ERROR);
                    }
                    return true;
                }
                catch (Exception e)
                {
                    // Only failures whose certificate error is ignorable fall through to the
                    // permissive connect below; other errors are rethrown unchanged.
                    if (socket.Information.ServerCertificateErrorSeverity != SocketSslErrorSeverity.Ignorable)
                    {
                        throw;
                    }
                    Log.el(channel, "WARNING: The server certificate is not trusted. Install the gateway's CA certificate on this machine to avoid this message.\n" + e.Message);
                }
            }

            // The server certificate is verified against the saved site data afterwards
            socket.Control.IgnorableServerCertificateErrors.Add(ChainValidationResult.Untrusted);
            socket.Control.IgnorableServerCertificateErrors.Add(ChainValidationResult.InvalidName);

            if (!socket.ConnectAsync(new HostName(mServer), mPort, SocketProtectionLevel.Ssl).AsTask().Wait(mTimeout))
            {
                throw new COMException(loader.GetString("CONN_TIMEOUT"), VpnPlugIn.CONNECT_ERROR);
            }
            return false;
        }

        /// <summary>
        /// Sends one CCC request and returns the response body. With a client certificate it uses
        /// HttpClient against mCertUrl, otherwise a raw TLS socket to the gateway with a
        /// hand-written HTTP/1.0 request.
        /// </summary>
        private string cccPost(VpnChannel channel, string data, Certificate clientCert = null, int retryCount = 0)
        {
            String result = null;

            if (clientCert != null)
            {
                HttpBaseProtocolFilter filter = new HttpBaseProtocolFilter();
                filter.IgnorableServerCertificateErrors.Add(ChainValidationResult.InvalidName);
                filter.IgnorableServerCertificateErrors.Add(ChainValidationResult.Untrusted);
                filter.ClientCertificate = clientCert;
                // AllowUI false stops certificate selection or consent dialogs during the post;
                // credentials were requested in getCertForAuth.
                filter.AllowUI = false;

                HttpClient client = new HttpClient(filter);

                try
                {
                    HttpResponseMessage response = AsyncHelper.it<HttpResponseMessage, HttpProgress>(
                        client.PostAsync(new Uri(mCertUrl), new HttpStringContent(data)));
                    // The server certificate of this connection must have the same public key as
                    // the SNX socket's certificate, otherwise the post throws.
                    compareServerCert(channel, response.RequestMessage.TransportInformation.ServerCertificate);
                    result = AsyncHelper.it<string, ulong>(response.Content.ReadAsStringAsync());
                }
                catch (Exception e)
                {
                    if (e.HResult == CONNECTION_REJECTED)
                    {
                        // Each rejection recurses with retryCount+1, so up to 11 attempts are made
                        // before CONNECTION_REJECTED is thrown.
                        if (retryCount < MAX_CCC_POST_RETRIES)
                        {
                            return cccPost(channel, data, clientCert, retryCount + 1);
                        }
                        throw new Exception(loader.GetString("CONNECTION_REJECTED"));
                    }
                    throw;
                }
            }
            else
            {
                DataWriter writer = null;
                DataReader reader = null;
                StreamSocket socket = null;

                try
                {
                    try
                    {
                        int attempts = 0;
                        // Reconnects while the new socket's local port is on the bad list, up to
                        // 11 connections; the last socket is used even if its port is still bad.
                        do
                        {
                            socket = new StreamSocket();
                            connectSocket(channel, socket, false);
                        } while (attempts++ < MAX_CCC_POST_RETRIES && mBadPorts.Contains(socket.Information.LocalPort));

                        compareServerCert(channel, socket.Information.ServerCertificate);

                        writer = new DataWriter(socket.OutputStream);
                        Byte[] body = System.Text.Encoding.UTF8.GetBytes(data);
                        // Content-length is the UTF-8 byte count of the body, not its character
                        // count, so non-ASCII text is framed correctly.
                        String header = String.Format("POST /clients/ HTTP/1.0\r\nContent-length: {0}\r\n\r\n", body.Length);
                        writer.WriteBytes(System.Text.Encoding.UTF8.GetBytes(header));
                        writer.WriteBytes(body);
                        AsyncHelper.it<uint>(writer.StoreAsync());

                        reader = new DataReader(socket.InputStream);
                        UInt32 contentLength = 0;

                        // Read the response headers line by line
                        while (true)
                        {
                            Byte[] line = new Byte[4096];
                            int lineLength = 0;

                            // Reads one byte at a time up to LF, dropping a trailing CR, so
                            // "Content-length: 12\r\n" becomes "Content-length: 12"; a line of
                            // 4096 bytes or more is treated as an invalid response.
                            while (true)
                            {
                                if (lineLength >= line.Length)
                                {
                                    throw new Exception(loader.GetString("INVALID_RESPONSE"));
                                }

                                // A closed stream before the headers end marks this local port as
                                // bad and posts again on a new socket, up to the retry limit.
                                if (AsyncHelper.it<uint>(reader.LoadAsync(1)) != 1)
                                {
                                    mBadPorts.Add(socket.Information.LocalPort);
                                    if (retryCount < MAX_CCC_POST_RETRIES)
                                    {
                                        result = cccPost(channel, data, clientCert, retryCount + 1);
                                        break;
                                    }
                                    throw new Exception(loader.GetString("INVALID_RESPONSE"));
                                }

                                Byte b = reader.ReadByte();
                                if (b == '\n')
                                {
                                    if (lineLength > 0 && line[lineLength - 1] == '\r')
                                    {
                                        lineLength--;
                                    }
                                    break;
                                }
                                line[lineLength++] = b;
                            }

                            String headerLine = System.Text.Encoding.UTF8.GetString(line, 0, lineLength);
                            Log.vl(channel, headerLine);

                            // The empty line ends the headers; the body length comes from the last
                            // Content-Length header seen, or 0 when there is none.
                            if (headerLine == "")
                            {
                                break;
                            }

                            if (headerLine.ToLowerInvariant().StartsWith("content-length:"))
                            {
                                // UInt32.Parse accepts the space after the colon, so
                                // "content-length: 345" gives 345.
                                contentLength = UInt32.Parse(headerLine.Substring("content-length:".Length));
                                Log.vl(channel, "content length " + contentLength.ToString());
                            }
                        }

                        // The body is read only when no retry already produced the result.
                        if (result == null)
                        {
                            AsyncHelper.it<uint>(reader.LoadAsync(contentLength));
                            IBuffer responseBuffer = reader.ReadBuffer(contentLength);
                            result = System.Text.Encoding.UTF8.GetString(responseBuffer.ToArray(), 0, (Int32) contentLength);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.el(channel, "cccPost: failed\n" + e.ToString());
                        // Every failure on the socket path is logged in full and replaced by the
                        // generic gateway communication error.
                        throw new Exception(loader.GetString("GW_COMM_ERR"));
                    }
                }
                finally
                {
                    // Reader and writer are detached first so that only the socket's Dispose
                    // closes the streams.
                    if (reader != null)
                    {
                        reader.DetachStream();
                    }
                    if (writer != null)
                    {
                        writer.DetachStream();
                    }
                    if (socket != null)
                    {
                        socket.Dispose();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Logs in until the gateway reports is_authenticated other than "false", then stores the
        /// method, user, active key, its expiry and the session id.
        /// </summary>
        private void auth(VpnChannel channel)
        {
            String isAuthenticated = "false";
            String response = "";
            String sessionId = "";
            SetLite responseData = null;
            int attempt = 0;
            String error = null;

            while (isAuthenticated == "false")
            {
                // From the second pass on, the previous response's decoded error_message is
                // logged, the saved user is cleared and the error goes into the next credential
                // request.
                if (attempt++ != 0)
                {
                    error = decode(responseData.getSet("error_message").asString());
                    Log.el(channel, error);
                    siteSave(USER, null);
                    // Certificate methods stop at the first rejection, because asking again would
                    // send the same certificate.
                    if (AuthMethod.isCertificateAuth(mAuth))
                    {
                        throw new Exception("Invalid credentials - " + error);
                    }
                }

                if (AuthMethod.isCertificateAuth(mAuth))
                {
                    response = cccPost(channel, certAuth(channel), getCertForAuth(channel));
                    SetLite responseHeader = SetLite.parse(response).getSet("ResponseHeader");
                    String returnCode = responseHeader.getSet("return_code").asString();
                    // Return code 599 from the gateway means certificate login is refused, which
                    // is reported with its own message.
                    if (returnCode == "599")
                    {
                        throw new Exception(loader.GetString("CERT_AUTH_NOT_SUPPORTED"));
                    }
                }
                else
                {
                    response = cccPost(channel, usernameAuth(channel, mAuth != AuthMethod.CHAL_RESP.code, error));
                }

                responseData = SetLite.parse(response).getSet("ResponseData");
                String status = responseData.getSet("authn_status").asString();

                // Each "continue" status carries a prompt and session id; the user's answer is
                // posted until another status arrives, which allows any number of challenge
                // rounds.
                while (status == "continue")
                {
                    String prompt = decode(responseData.getSet("prompt").asString());
                    sessionId = responseData.getSet("session_id").asString();
                    response = cccPost(channel, challengeResponseAuth(channel, sessionId, prompt));
                    responseData = SetLite.parse(response).getSet("ResponseData");
                    status = responseData.getSet("authn_status").asString();
                }

                isAuthenticated = responseData.getSet("is_authenticated").asString();
            }

            siteSave(AUTH, mAuth);
            siteSave(USER, mUser);

            sessionId = responseData.getSet("session_id").asString();
            // The key lifetime is given in seconds from now; e.g. 43200 gives expiry in 12 hours
            // and a reauth time 11 hours 55 minutes from now.
            mActiveKeyExpiration = DateTime.UtcNow.AddSeconds(Convert.ToDouble(responseData.getSet("active_key_timeout").asString()));
            mReauthTime = mActiveKeyExpiration.AddSeconds(-REAUTH_PERIOD);
            mActiveKey = decode(responseData.getSet("active_key").asString());
            mSessionId = sessionId;

            siteSave(ACTIVEKEY, mActiveKey);
            // Stored as whole seconds since EPOCH, the form the constructor parses back.
            long expiration = (long) (mActiveKeyExpiration - EPOCH).TotalSeconds;
            siteSave(ACTIVEKEYEXPIRATION, expiration.ToString());
            siteSave(SESSIONID, mSessionId);
        }

        private UInt32 ipToUInt(string ipString)
        {
            UInt32 ip = 0;
            foreach (String part in ipString.Split('.'))
            {
                ip = ip << 8 | Convert.ToUInt32(part);
            }
            return ip;
        }

        private string uintToIp(UInt32 ip)
        {
            String result = "";
            for (int i = 0; i < 4; i++)
            {
                UInt32 octet = ip >> 24;
                ip <<= 8;
                result = result + octet;
                if (i < 3)
                {
                    result += ".";
                }
            }
            return result;
        }

        // Splits the address range [from, to] into subnets
        private void addSubnets(VpnChannel channel, UInt32 from, UInt32 to, List<VpnRoute> routes)
        {
            while (from <= to)
            {
                int hostBits = 0;
                for (; hostBits < 32; hostBits++)
                {
                    UInt32 alignMask = (UInt32) (0xFFFFFFFF ^ ((1ul << (hostBits + 1)) - 1));
                    if ((from & alignMask) != from)
                    {
                        break;
                    }
                }

                // Tries block sizes from largest to smallest and keeps the first whose last
                // address, from with its host bits set, does not pass to; a /32 always fits
                // because from <= to.
                for (int bits = hostBits; bits >= 0; bits--)
                {
                    UInt32 netMask = (UInt32) (UInt32.MaxValue ^ ((1ul << bits) - 1ul));
                    UInt32 last = (from & netMask) | (UInt32) ((1ul << bits) - 1ul);
                    if (last <= to)
                    {
                        Log.dl(channel, String.Format("net:{0} mask:{1}", uintToIp(from), uintToIp(netMask)));
                        routes.Add(new VpnRoute(new HostName(uintToIp(from)), (byte) (32 - bits)));
                        from = last + 1;
                        break;
                    }
                }

                if (from == 0) // Wrapped around
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Rebuilds mRoutes from every from/to pair in the set; the ranges are expected to be IPv4
        /// dotted strings.
        /// </summary>
        private void createRoutes(VpnChannel channel, SetLite routes)
        {
            mRoutes = new List<VpnRoute>();

            foreach (SetLite.AttrValuePair range in routes.children)
            {
                UInt32 from = ipToUInt(range.value.getSet("from").asString());
                UInt32 to = ipToUInt(range.value.getSet("to").asString());
                UInt32 gateway = ipToUInt(mRemoteAddress);

                // Keep the gateway itself outside the tunnel
                if (gateway < from || gateway > to)
                {
                    addSubnets(channel, from, to, mRoutes);
                }
                else if (from == gateway)
                {
                    addSubnets(channel, from + 1, to, mRoutes);
                }
                else if (to == gateway)
                {
                    addSubnets(channel, from, to - 1, mRoutes);
                }
                else
                {
                    addSubnets(channel, from, gateway - 1, mRoutes);
                    addSubnets(channel, gateway + 1, to, mRoutes);
                }
            }
        }

        /// <summary>
        /// Null ranges reload the saved range set, for a reloaded app with a live session; given
        /// ranges are saved for that case.
        /// </summary>
        private void handleRange(VpnChannel channel, SetLite ranges, bool routeAll)
        {
            if (ranges == null)
            {
                ranges = SetLite.parse(siteLoad(RANGE));
            }
            else
            {
                siteSave(RANGE, ranges.toString());
            }

            // Two /1 routes cover all of IPv4 while being more specific than a default route.
            if (routeAll)
            {
                mRoutes = new List<VpnRoute>();
                mRoutes.Add(new VpnRoute(new HostName("0.0.0.0"), 1));
                mRoutes.Add(new VpnRoute(new HostName("128.0.0.0"), 1));
                return;
            }

            createRoutes(channel, ranges.getSet("settings"));
        }

        /// <summary>
        /// Applies the nemo_client_1 settings, if present, and then the range policy; without that
        /// block routeAll stays false and location awareness and the threshold keep their current
        /// values.
        /// </summary>
        private void handleSettings(VpnChannel channel, string set)
        {
            SetLite policies = SetLite.parse(set).getSet("ResponseData").getSet("updated_policies");
            bool routeAll = false;

            SetLite nemo = policies.getSet("nemo_client_1");
            if (nemo != null)
            {
                SetLite nemoSettings = nemo.getSet("settings");

                routeAll = nemoSettings.getBool("neo_route_all_traffic_through_gateway", false);
                siteSave(ROUTEALL, routeAll ? "true" : "false");
                Log.dl(channel, "routeAll: " + routeAll);

                mLocationAwarenessEnabled = nemoSettings.getBool("location_awareness_enabled", false);
                Log.dl(channel, "location_awareness_enabled: " + mLocationAwarenessEnabled);

                mRenewalThreshold = nemoSettings.getInt("certificate_auto_renewal_threshold", DEFAULT_RENEWAL_THRESHOLD);
                Log.dl(channel, "certificate_auto_renewal_threshold: " + mRenewalThreshold);
                siteSave(RENEWALTHRESHOLD, mRenewalThreshold.ToString());
            }

            handleRange(channel, policies.getSet(RANGE), routeAll);
        }

        /// <summary>
        /// True once the clock passes mReauthTime, which happens 300 seconds before key expiry, and
        /// at once after deleteSession.
        /// </summary>
        public bool needAuth()
        {
            return DateTime.UtcNow > mReauthTime;
        }

        public bool sessionExpired()
        {
            return DateTime.UtcNow > mActiveKeyExpiration;
        }

        /// <summary>
        /// Does nothing unless the settings enabled it; a gateway answer of "IN" aborts the
        /// connection with LOCATION_AWARENESS_INSIDE.
        /// </summary>
        private void locationAwareness(VpnChannel channel)
        {
            if (!mLocationAwarenessEnabled)
                return;

            String data = location();
            String response = cccPost(channel, data);

            SetLite serverResponse = SetLite.parse(response);
            String place = serverResponse.getSet("ResponseData").getSet("location").asString();
            if (place == "IN")
            {
                String error = loader.GetString("LOCATION_AWARENESS_INSIDE");
                Log.el(channel, "locationAwareness: " + error);
                throw new Exception (error);
            }
        }

        /// <summary>
        /// With authNeeded false only the location check is repeated for a new network. Otherwise
        /// it runs ClientHello, auth, ClientSettings and the location check in that order; auth
        /// needs mCertUrl from the hello, and settings need the session id from auth.
        /// </summary>
        public void cccConnect (VpnChannel channel, bool authNeeded)
        {
            Log.dl(channel, "Entering cccConnect");

            if (!authNeeded)
            {
                locationAwareness(channel);
                return;
            }

            String data = hello();
            String response = cccPost(channel, data);

            SetLite serverResponse = SetLite.parse(response);

            String connectWithCertUrl = serverResponse.getSet("ResponseData").getSet("connectivity_info").getSet("connect_with_certificate_url").asString();

            mCertUrl = "https://" + String.Format("{0}:{1}", mServer, mPort) + connectWithCertUrl;

            auth(channel);

            // Settings
            data = settings(mSessionId);
            response = cccPost(channel, data);
            handleSettings(channel, response);

            // Connectivity
            locationAwareness(channel);
        }

        /// <summary>
        /// Shows the server name and fingerprint for approval on a first connection; returns false
        /// only when the prompt call throws, and with no channel it returns true without showing
        /// anything.
        /// </summary>
        private Boolean showFingerprintDialog(VpnChannel channel, String serverCn, String serverFp)
        {
            // Prompt user to approve fingerprint of server certificate (first connection only)
            try
            {
                if (channel != null)
                {
                    // Create a text box for the message.
                    VpnCustomTextBox txBox1 = new VpnCustomTextBox();
                    VpnCustomTextBox txBox2 = new VpnCustomTextBox();
                    VpnCustomTextBox txBox3 = new VpnCustomTextBox();
                    VpnCustomTextBox txBox4 = new VpnCustomTextBox();
                    VpnCustomTextBox txBox5 = new VpnCustomTextBox();

                    txBox1.Bordered = false;
                    txBox2.Bordered = true;
                    txBox3.Bordered = false;
                    txBox4.Bordered = true;
                    txBox5.Bordered = false;

                    txBox1.Label = loader.GetString("FP_CONNECTING_TO");
                    txBox2.Label = serverCn;
                    txBox3.Label = loader.GetString("FP_FINGERPRINT");
                    txBox4.Label = serverFp;
                    txBox5.Label = loader.GetString("FP_PROMPT");

                    List<IVpnCustomPrompt> prompts = new List<IVpnCustomPrompt>();
                    prompts.Add(txBox1);
                    prompts.Add(txBox2);
                    prompts.Add(txBox3);
                    prompts.Add(txBox4);
                    prompts.Add(txBox5);

                    channel.RequestCustomPrompt(prompts);
                }
            }
            catch (Exception e)
            {
                Log.el(channel, "showFingerprintDialog: user did not approve\n" + e.ToString());
                return false;
            }

            return true;
        }

        // SNX
        private void parseOm(VpnChannel channel, SetLite OM,
                             out string omAddr, out string suffix, out List<HostName> servers)
        {
            omAddr     = OM.getSet("ipaddr").asString();
            SetLite dnsEntry = OM.getSet("dns_suffix");
            suffix = "";
            if (dnsEntry != null)
            {
                suffix = dnsEntry.asString();
                if (suffix != "" && suffix[0] != '.')
                {
                    suffix = '.' + suffix;
                    Log.dl(channel, "parseOm: suffix: " + suffix);
                }
            }
            SetLite dnsServers = OM.getSet("dns_servers");
            servers = null;
            if (dnsServers != null && dnsServers.children.Count > 0)
            {
                servers = new List<HostName>();
                foreach (SetLite.AttrValuePair dnsServer in dnsServers.children)
                {
                    Log.dl(channel, "parseOm: " + dnsServer.toString());
                    servers.Add(new HostName(dnsServer.getValue().asString()));
                }
            }
        }

        // SNX
        private string sendSnxHello(VpnChannel channel, StreamSocket socket, out VpnNamespaceAssignment nameScope)
        {
            string s_omAddr;

            string s_suffix;

            List<HostName> dnsServers;

            nameScope = null;   // IF null no dns suffix search performed

            s_omAddr = null;

            s_suffix = null;

            dnsServers = null;

            if (mOfficeMode != null)
            {
                SetLite OM = SetLite.parse(mOfficeMode);
                parseOm(channel, OM, out s_omAddr, out s_suffix, out dnsServers);
            }

            if (s_omAddr == null)
            {
                s_omAddr = "0.0.0.0";
            }

            string request = snxHello(s_omAddr);

            var writer = new DataWriter(socket.OutputStream);
            var reader = new DataReader(socket.InputStream);

            // Frame header is the payload length then the control type, each a big-endian UInt32
            // by DataWriter's default; the length is the string's character count.
            writer.WriteUInt32((UInt32) (request.Length));
            writer.WriteUInt32(SNX_CONTROL);
            writer.WriteString(request);
            writer.StoreAsync().AsTask().Wait();

            // The reply header is read first to learn how many payload bytes to load; the type
            // word is read but not checked.
            reader.LoadAsync(SNX_HEADER_LEN).AsTask().Wait();
            UInt32 length = reader.ReadUInt32();
            Log.vl(channel, "snx hello: " + length);
            UInt32 dataType = reader.ReadUInt32();
            reader.LoadAsync(length).AsTask().Wait();
            IBuffer responseBuffer = reader.ReadBuffer(length);
            String responseString = System.Text.Encoding.UTF8.GetString(responseBuffer.ToArray(), 0, (Int32) length);

            SetLite responseType = SetLite.parse(responseString);

            // hello_reply brings a new OM block, which replaces and saves the office-mode data;
            // hello_again reuses the values already parsed; anything else fails.
            if (responseType.asString() == "hello_reply") // First hello at least
            {
                SetLite OM = responseType.getSet("OM");
                mOfficeMode = OM.toString();
                siteSave(OFFICEMODE, mOfficeMode);
                parseOm(channel, OM, out s_omAddr, out s_suffix, out dnsServers);
            }
            else if (responseType.asString() != "hello_again")
            {
                Log.el(channel, "Unexpected hello reply: " + responseType.asString());
                throw new Exception (loader.GetString("INVALID_RESPONSE"));
            }

            // For the portal method the key lifetime comes from the reply, reauth is pushed a year
            // ahead so needAuth stays false, and routes come from the reply's range.
            if (mAuth == AuthMethod.SNX_PORTAL.code) // Now we have an AUTH timeout

            {
                mActiveKeyExpiration = DateTime.UtcNow.AddSeconds(
                    Convert.ToDouble (responseType.getSet("timeouts").getSet("authentication").asString()));
                mReauthTime = DateTime.UtcNow.AddYears (1);
                createRoutes(channel, responseType.getSet("range"));
            }

            if (dnsServers != null)
            {
                Log.dl(channel, "NameScope: suffix: " + s_suffix);
                VpnNamespaceInfo ns = new VpnNamespaceInfo (s_suffix, dnsServers, new List<HostName>{new HostName("0.0.0.0")});
                nameScope = new VpnNamespaceAssignment();
                nameScope.NamespaceList = new List<VpnNamespaceInfo>{ns};
            }

            // Detached so the socket's streams stay open for later traffic after the hello.
            reader.DetachStream();
            writer.DetachStream();
            return s_omAddr;
        }

        // SNX
        private UInt32 readLen(Byte[] der, UInt32 off, out UInt32 len)
        {
            UInt32 B0 = der[off++];
            if (B0 < 128)
            {
                len = B0;
                return off;
            }
            B0 -= 128;
            if (B0 > 4)
            {
                throw new Exception(loader.GetString("BAD_SERVER_CERT"));
            }
            for (len=0; B0-->0; )
            {
                len*=256;
                len+=der[off++];
            }
            return off;
        }

        // SNX
        private UInt32 skipTLV(Byte[] der, UInt32 off, Boolean beforeValue, out UInt32 len)
        {
            // Low five tag bits all set mean a multi-byte tag whose following bytes continue while
            // their top bit is set.
            if ((der[off++]&0x1F)==0x1F) // Type is not single byte
            {
                while ((der[off++]&0x80)!=0) ; // Ignore it. No multi-byte tags expected
            }
            off = readLen(der, off, out len);
            if (beforeValue)
                return off;
            off+=len;
            len = 0;
            return off;
        }

        // SNX
        private string getPubkey(VpnChannel channel, Certificate cert)
        {
            if (cert == null)
            {
                return null;
            }

            // The IBuffer seems to be DER
            Byte[] der = cert.GetCertificateBlob().ToArray();

            UInt32 off=0;
            UInt32 len;

            off = skipTLV(der, off, true, out len);   // Certificate
            off = skipTLV(der, off, true, out len);   // TBSCertificate
            // The [0] version field (tag 0xA0) is optional in X.509, so it is skipped only when
            // present.
            if (der[off]==0xA0)
            {
                off = skipTLV(der, off, false, out len);  // version
            }
            off = skipTLV(der, off, false, out len);  // serial number
            off = skipTLV(der, off, false, out len);  // signature
            off = skipTLV(der, off, false, out len);  // issuer
            off = skipTLV(der, off, false, out len);  // validity
            off = skipTLV(der, off, false, out len);  // subject
            // The span between start and the offset after the skip covers tag, length and value,
            // e.g. 294 bytes for a typical RSA-2048 key.
            UInt32 start = off;
            off = skipTLV(der, off, false, out len);  // SubjectPublicKeyInfo
            UInt32 keylen = off - start;
            Log.vl(channel, "pubkey at: " + start + " length: " + keylen);
            return Convert.ToBase64String(der, (Int32) start, (Int32) keylen);
        }
        /// <summary>
        /// Throws SERVER_CERT_MISMATCH when the public keys differ; two null certificates compare
        /// equal, as both give null strings.
        /// </summary>
        private  void compareServerCert(VpnChannel channel, Certificate cert)
        {
            if(getPubkey(channel, mServerCert)!=getPubkey(channel, cert))
            {
                String error = loader.GetString("SERVER_CERT_MISMATCH");
                Log.el (channel, "compareServerCert: " + error);
                throw new System.Exception(error);
            }
        }

        /// <summary>
        /// Pins the gateway certificate chain per site. The chain is saved as newline-joined Base64
        /// entries ordered from the last intermediate down to the server certificate, which is
        /// always the final entry.
        /// </summary>
        private void verifyServer (VpnChannel channel, StreamSocketInformation info, Boolean serverCertIsTrusted)
        {
            String error;
            String chain = Convert.ToBase64String(info.ServerCertificate.GetCertificateBlob().ToArray());
            String certChain = siteLoad(CHAIN);
            string[] savedChain = null;

            if (certChain != null)
            {
                savedChain = certChain.Split('\n');
                // An identical server certificate to the one saved last time passes without
                // further checks.
                if (chain == savedChain[savedChain.Length - 1])  // Same server cert has been sent before
                {
                    Log.dl(channel, "verifyServer: Same server certificate");
                    return;
                }
                else
                {
                    Log.wl(channel, "verifyServer: Server cert mismatch");
                }
            }
            else
            {
                Log.dl(channel, "verifyServer: New site");
            }

            List<String> newChain = new List<String>();

            newChain.Add(chain);
            // The list is held in a local so the same instance is used for the loop and the
            // fingerprint choice below.
            var interChain = info.ServerIntermediateCertificates; // To keep reference

            foreach (Certificate cert in interChain)
            {
                Log.el(channel, cert.Subject);
                newChain.Add(Convert.ToBase64String(cert.GetCertificateBlob().ToArray()));
            }

            // After reversing, the server certificate moves from first to last and the last
            // intermediate becomes the first entry.
            newChain.Reverse();
            string save = String.Join("\n", newChain.ToArray());

            String cn = info.ServerCertificate.Subject;
            Log.dl(channel, "verifyServer: Server CN=" + cn);

            Certificate fcert = info.ServerCertificate;
            // The fingerprint is taken from the last intermediate when one exists, except for the
            // portal method which always uses the server certificate.
            if (interChain.Count > 0 && mAuth!=AuthMethod.SNX_PORTAL.code)
                fcert = interChain[interChain.Count-1];
            String fp = HashToEnglish.encode(fcert.GetHashValue());

            Log.dl(channel, "verifyServer: Server FP=" + fp);

            if (savedChain == null) // New site - check if user provisioned CN & FP
            {
                // A new site with both a CN and a fingerprint in the profile must match them
                // exactly, without asking the user.
                if (mConfig[CN] != null && mConfig[CN] != "" &&
                    mConfig[FINGERPRINT] != null && mConfig[FINGERPRINT] != "")
                {
                    if (cn == mConfig[CN] && fp == mConfig[FINGERPRINT])
                    {
                        siteSave (CHAIN, save);
                        return;
                    }
                    else
                    {
                        error = loader.GetString("SERVER_CERT_MISMATCH");
                        Log.el(channel, "verifyServer: " + error);
                        throw new Exception(error);
                    }
                }
                else
                {
                    // Without provisioned values, the fingerprint dialog is shown only when the
                    // system did not trust the certificate; the chain is saved either way.
                    if (!serverCertIsTrusted)
                    {
                        if (!showFingerprintDialog(channel, cn, fp))
                        {
                            error = loader.GetString("FP_DISAPPROVED");
                            Log.el(channel, "verifyServer: " + error);
                            throw new Exception(error);
                        }
                    }
                    siteSave (CHAIN, save);
                    return;
                }
            }
            else // Site known, same provisioned CN and FP
            {
                Certificate oldTop = new Certificate(CryptographicBuffer.DecodeFromBase64String(savedChain[savedChain.Length - 1]));
                string topPubkey = getPubkey(channel, info.ServerCertificate);
                // A changed certificate with the same public key as the saved one is accepted and
                // its chain replaces the saved one.
                if (topPubkey == getPubkey(channel, oldTop)) // Same top public key - carry on
                {
                    Log.wl(channel, "verifyServer: Server cert mismatch but same public key");
                    siteSave (CHAIN, save);
                    return;
                }
                // Otherwise the subject must equal the old certificate's subject and the first
                // chain entry must be unchanged, or the connection fails with BAD_SERVER_CERT.
                if (cn == oldTop.Subject && newChain[0] == savedChain[0]) // Root CA and CN the same - carry on
                {
                    Log.wl(channel, "verifyServer: Server cert mismatch but same top CA and CN");
                    siteSave (CHAIN, save);
                    return;
                }
                else // Site known, different CN or different top
                {
                    error = loader.GetString("BAD_SERVER_CERT");
                    Log.el(channel, "verifyServer: " + error);
                    throw new Exception(error);
                }
            }

        }

        /// <summary>
        /// True while a saved or received active key has not expired, which lets getCertForAuth
        /// skip the renewal offer.
        /// </summary>
        public bool isReconnect()
        {
            // Check for re-auth should happen only here
            return mActiveKey != null && !sessionExpired();
        }

        /// <summary>
        /// Empties the frame buffer and returns to reading an 8-byte SNX header.
        /// </summary>
        public void resetState()
        {
            mPendingFrame.Length = 0;
            mReadingHeader = true;
            mMissingLen = SNX_HEADER_LEN;
        }

        /// <summary>
        /// Runs one connection on the given socket and returns the office-mode address. Any
        /// exception is logged and rethrown.
        /// </summary>
        public string snxConnect (VpnChannel channel, StreamSocket socket, out VpnRouteAssignment routeScope, out VpnNamespaceAssignment nameScope)
        {
            mUser = siteLoad(USER);
            mBadPorts.Clear();

            // The result says whether the system trusted the certificate, which decides in
            // verifyServer whether the fingerprint dialog is needed.
            Boolean serverCertIsTrusted = connectSocket(channel, socket, true);

            if (socket.Information.RemoteAddress.Type == HostNameType.Ipv6)
            {
                throw new Exception(loader.GetString("IPV6_NOT_SUPPORTED"));
            }

            // Comparing with the previous local address detects a network change, which triggers
            // the location check even when no login is needed.
            Boolean newNetwork = mLocalAddress != socket.Information.LocalAddress.DisplayName;

            mLocalAddress = socket.Information.LocalAddress.DisplayName;
            // Captured before any cccPost, since compareServerCert checks each CCC connection
            // against this certificate.
            mServerCert = socket.Information.ServerCertificate;
            mRemoteAddress = socket.Information.RemoteAddress.DisplayName;
            verifyServer(channel, socket.Information, serverCertIsTrusted);

            if (mRegKey != null)
            {
                // A registration key from the profile enrolls once on the first connection; the
                // resulting identity becomes the user.
                Certificate cert = enrollToCertStore (channel, mName, mServer, mRegKey);
                mUser = getCertId(cert);
                mRegKey = null; // One-time use only
            }

            try
            {
                mCreds = null;
                if (mAuth == AuthMethod.SNX_PORTAL.code)
                {
                    // With no active key the portal method asks for a username and password; the
                    // special user name "__CP_SNX_USER__" means the password is the active key
                    // itself.
                    if (mActiveKey == null)
                    {
                        mCreds = channel.RequestCredentials(
                            VpnCredentialType.UsernamePassword, false, false, null /* clientCert */);
                        mUser = mCreds.PasskeyCredential.UserName;
                        if (mCreds.PasskeyCredential.Password.Length > MAX_RESPONSE_INPUT_LEN ||
                            mUser.Length > MAX_RESPONSE_INPUT_LEN)
                        {
                            throw new System.Exception(loader.GetString("ILLEGAL_INPUT"));
                        }
                        siteSave(USER, mUser);
                        if (mUser == "__CP_SNX_USER__")
                        {
                            mActiveKey = mCreds.PasskeyCredential.Password;
                            siteSave(ACTIVEKEY, mActiveKey);
                            mCreds = null;
                        }
                    }
                    // Any other user switches to user/password login through CCC for the rest of
                    // this session.
                    if (mUser != "__CP_SNX_USER__")
                    {
                        mAuth = AuthMethod.USER_PASS.code;
                    }
                }

                // Read once so the decision made here stays fixed for this connection, even though
                // auth changes the expiry times.
                Boolean authNeeded = needAuth(); // Cannot change from here
                if (mAuth != AuthMethod.SNX_PORTAL.code)
                {
                    // CCC runs only when a login is due or the network changed; a reconnect on the
                    // same network goes straight to the SNX hello.
                    if (authNeeded || newNetwork)
                    {
                        cccConnect(channel, authNeeded);
                    }
                }

                // SNX hello
                string s_omAddr = sendSnxHello(channel, socket, out nameScope);

                // Routes are rebuilt from the saved range and route-all flag when the session is
                // still valid but this instance never received settings.
                if (mRoutes == null) // Happens when the session is not new but the VPN app been reloaded
                {
                    Boolean routeAll = siteLoad(ROUTEALL) == "true";
                    handleRange(channel, null, routeAll);
                }

                routeScope = new VpnRouteAssignment();
                routeScope.Ipv4InclusionRoutes = mRoutes;

                return s_omAddr;
            }
            catch (Exception e)
            {
                Log.el(channel, "snxConnect: Deleting session on exception " + e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Forgets the active key, expiry, session id and office-mode data in memory and in
        /// storage; the reset times make needAuth true on the next connection.
        /// </summary>
        public void deleteSession()
        {
            mActiveKey = null;
            mActiveKeyExpiration = EPOCH;
            mReauthTime = EPOCH; // << This means an immediate reauth is needed - and it has to be - to keep the session
            mSessionId = null;
            mOfficeMode = null;

            siteSave(ACTIVEKEY, null);
            siteSave(ACTIVEKEYEXPIRATION, null);
            siteSave(SESSIONID, null);
            siteSave(OFFICEMODE, null);
        }
#pragma warning restore 414
    }
}
