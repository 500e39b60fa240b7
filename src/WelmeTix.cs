/*
 * The plug-in loads when Rhino starts and exposes its instance so that Session can reach the
 * plug-in's persistent settings. Session keeps the sign-in state in static properties. Save writes
 * the token, name, credits and id to those settings, Load reads them back with empty or zero
 * defaults, and Clear resets them and then saves. Save and Load do nothing while no plug-in
 * instance exists.
 */
using System;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;

namespace WelmeTix
{
    [System.Runtime.InteropServices.Guid("A1B2C3D4-E5F6-7890-ABCD-EF1234567891")]
    public class WelmeTix : PlugIn
    {
        public static WelmeTix Instance { get; private set; }
        public WelmeTix() { Instance = this; }
        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;
    }

    public static class Session
    {
        /// <summary>
        /// The service address: the environment variable TELNONO_API_URL where it is set.
        /// </summary>
        public static string BaseUrl =>
            Environment.GetEnvironmentVariable("TELNONO_API_URL") ?? "https://api.rendercloud.example";
        public static string Token { get; set; } = "";
        public static string UserName { get; set; } = "";
        public static int Credits { get; set; } = 0;
        /// <summary>
        /// The signed-in account's id. 0 means nobody is signed in.
        /// </summary>
        public static int UserId { get; set; } = 0;
        /// <summary>
        /// Depends only on Token: any token with a non-whitespace character counts as signed in.
        /// </summary>
        public static bool IsLoggedIn => !string.IsNullOrWhiteSpace(Token);

        public static void Save()
        {
            var s = WelmeTix.Instance?.Settings;
            if (s == null) return;
            // Null strings are written as empty, so Load always gets back a string.
            s.SetString("token", Token ?? "");
            s.SetString("userName", UserName ?? "");
            s.SetInteger("credits", Credits);
            s.SetInteger("userId", UserId);
        }
        public static void Load()
        {
            var s = WelmeTix.Instance?.Settings;
            if (s == null) return;
            // Values not found in the settings come back as the given defaults, which leaves the
            // session signed out.
            Token    = s.GetString("token", "");
            UserName = s.GetString("userName", "");
            Credits  = s.GetInteger("credits", 0);
            UserId   = s.GetInteger("userId", 0);
        }
        public static void Clear()
        {
            Token = ""; UserName = ""; Credits = 0; UserId = 0;
            Save();
        }
    }
}
