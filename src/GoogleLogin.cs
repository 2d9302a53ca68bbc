/*
 * Checks and rewrites the URLs used in the loopback Google sign-in. IsAuthorize and Rebuild accept
 * only an HTTPS authorize URL on one of the two game hosts, and rebuild it with a fixed query.
 * ReturnPage picks the hosted return page, and ReturnQuery turns a callback query into a single
 * google_code or google_error pair, with Param as the query reader for both.
 */
using System;
using System.Text.RegularExpressions;

namespace TorriFen {
    /// Validation logic for the loopback Google entry.
    internal static class GoogleLogin {
        public const string CallbackPath="/google-login";
        /// <summary>
        /// 43 to 128 base64url characters; any other challenge makes Rebuild return null.
        /// </summary>
        static readonly Regex Challenge=new Regex("^[A-Za-z0-9_-]{43,128}$",RegexOptions.CultureInvariant);
        static readonly Regex Code=new Regex("^[A-Za-z0-9-]{8,128}$",RegexOptions.CultureInvariant);
        static readonly Regex ErrorCode=new Regex("^[a-z_]{1,64}$",RegexOptions.CultureInvariant);
        static bool IsGameHost(Uri uri){
            return uri!=null&&uri.Scheme==Uri.UriSchemeHttps&&uri.IsDefaultPort&&string.IsNullOrEmpty(uri.UserInfo)
                &&(string.Equals(uri.Host,"torrifen.com",StringComparison.OrdinalIgnoreCase)||string.Equals(uri.Host,"www.torrifen.com",StringComparison.OrdinalIgnoreCase));
        }
        public static bool IsAuthorize(Uri uri){return IsGameHost(uri)&&uri.AbsolutePath=="/auth/v1/authorize";}
        /// The client's authorize URL with the native return page swapped in.
        /// Nothing from the request is trusted except provider, verifier and host;
        /// redirect_to, scopes, state and origins are dropped.
        public static string Rebuild(Uri uri,string redirect){
            if(!IsAuthorize(uri))return null;
            var query=uri.Query.StartsWith("?",StringComparison.Ordinal)?uri.Query.Substring(1):uri.Query;
            var challenge=Param(query,"code_challenge");
            // The challenge goes into the new URL verbatim, so this match keeps '&' or '#' out of
            // it; the method must equal "s256" exactly.
            if(Param(query,"provider")!="google"||Param(query,"code_challenge_method")!="s256"||challenge==null||!Challenge.IsMatch(challenge))return null;
            return "https://"+uri.Host.ToLowerInvariant()+"/auth/v1/authorize?provider=google&prompt=select_account&code_challenge="+challenge
                +"&code_challenge_method=s256&redirect_to="+Uri.EscapeDataString(redirect);
        }
        public static string ReturnPage(Uri authorize){
            return "https://"+(IsGameHost(authorize)?authorize.Host.ToLowerInvariant():"torrifen.com")+"/auth.html";
        }
        public static string ReturnQuery(string query){
            var code=Param(query,"code");
            var error=Param(query,"error");
            // A well-formed code wins even if an error is also present. Example: "code=ab&error=x"
            // has a code under 8 characters, so the result is "google_error=x".
            if(code!=null&&Code.IsMatch(code))return "google_code="+code;
            if(error!=null)return "google_error="+(ErrorCode.IsMatch(error)?error:"server_error");
            if(code!=null)return "google_error=server_error";
            return null;
        }
        /// <summary>
        /// Returns the first match without percent-decoding; "a=1&amp;a=2" gives "1" and "code="
        /// gives an empty string.
        /// </summary>
        public static string Param(string query,string name){
            if(string.IsNullOrEmpty(query))return null;
            foreach(var part in query.Split('&')){
                if(part.StartsWith(name+"=",StringComparison.Ordinal))return part.Substring(name.Length+1);
            }
            return null;
        }
    }
}
