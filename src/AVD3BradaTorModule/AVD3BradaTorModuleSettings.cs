/*
 * Defines the module's configuration as three setting groups, each a SettingFacade whose typed
 * properties read values from a shared ISettingStore by property name. Each group's static
 * CreateProperties iterator registers its properties through From, giving the group, name, type
 * marker and default value. Composite values also get a parser and a formatter lambda, so
 * credentials, endpoints and timeouts round-trip as colon-separated strings.
 * AVD3BradaTorModuleSettings builds all three facades over one store, and GetProperties joins
 * their registrations into one sequence.
 */
using BradaTor;
using AVDump3Lib.Settings.Core;
using AVDump3Lib.Settings.Core.Exceptions;
using AVDump3Lib.Settings.TypeConversion;
using AVDump3Lib.Settings.TypeConversion.Core;
using AVDump3UI;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;

namespace AVD3BradaTorModule
{
    /// <summary>
    /// Immutable name/password pair, built by the credential parsers below from "name:password"
    /// text.
    /// </summary>
    public class BradaTorCredentialSettings
    {
        public string Name { get; }
        public string Password { get; }

        public BradaTorCredentialSettings(string name, string password)
        {
            Name = name;
            Password = password;
        }
    }

    /// <summary>
    /// Immutable pair parsed from "delay:count" text; the default registered below is delay 10,
    /// count 3.
    /// </summary>
    public class TimeoutSettings
    {
        public int Delay { get; }
        public int Count { get; }

        public TimeoutSettings(int delay, int count)
        {
            Delay = delay;
            Count = count;
        }
    }

    public class AVD3BradaTorModuleSettings
    {
        public BradaTorAvmfSettings Avmf { get; }
        public BradaTorHttpApiSettings HttpApi { get; }
        public BradaTorMiscSettings Misc { get; }

        /// <summary>
        /// All three facades read from the same store instance.
        /// </summary>
        public AVD3BradaTorModuleSettings(ISettingStore store)
        {
            Avmf = new BradaTorAvmfSettings(store);
            HttpApi = new BradaTorHttpApiSettings(store);
            Misc = new BradaTorMiscSettings(store);
        }

        /// <summary>
        /// Yields Avmf, then HttpApi, then Misc properties; each CreateProperties is an iterator,
        /// so nothing is built until the result is enumerated.
        /// </summary>
        public static IEnumerable<ISettingProperty> GetProperties() =>
             Enumerable.Empty<ISettingProperty>()
             .Concat(BradaTorAvmfSettings.CreateProperties())
             .Concat(BradaTorHttpApiSettings.CreateProperties())
             .Concat(BradaTorMiscSettings.CreateProperties())
             ;
    }

    public class BradaTorAvmfSettings : SettingFacade
    {
        public static ISettingGroup SettingGroup { get; } = new SettingGroup("BradaTorAvmf");

        /// <summary>
        /// Registered with a null default, so this stays null until a value is supplied.
        /// </summary>
        public BradaTorCredentialSettings? Authentication => (BradaTorCredentialSettings?)GetValue(nameof(Authentication));
        public DnsEndPoint HostEndPoint => (DnsEndPoint)GetValue(nameof(HostEndPoint))!;
        public TimeoutSettings Timeout => (TimeoutSettings)GetValue(nameof(Timeout))!;
        public int LocalPort => (int)GetValue(nameof(LocalPort))!;
        public string ACreqErrorPath => (string)GetValue(nameof(ACreqErrorPath))!;

        public BradaTorAvmfSettings(ISettingStore store) : base(SettingGroup, store) { }

        public static IEnumerable<ISettingProperty> CreateProperties()
        {
            // Split(':', 2) cuts only at the first colon, so "user:pa:ss" gives Name "user" and
            // Password "pa:ss"; text without a colon has no element [1] and throws. The formatter
            // writes "" for anything that is not a credential object, including null.
            yield return From(SettingGroup, nameof(Authentication), None, AVD3UISettings.PasswordType, (BradaTorCredentialSettings?)null,
                    (p, s) => new BradaTorCredentialSettings(s.Split(':', 2)[0], s.Split(':', 2)[1]),
                    (p, o) => o is BradaTorCredentialSettings credentials ? credentials.Name + ":" + credentials.Password : "");
            // Splits at every colon: "localhost:9000" gives host "localhost" and port 9000; a port
            // that is not an integer makes int.Parse throw.
            yield return From(SettingGroup, nameof(HostEndPoint), None, AVD3UISettings.UnspecifiedType, new DnsEndPoint("localhost", 9000),
                    (p, s) => new DnsEndPoint(s.Split(':')[0], int.Parse(s.Split(':')[1])),
                    (p, o) => o is DnsEndPoint ep ? ep.Host + ":" + ep.Port : "");
            // "10:3" parses to Delay 10 and Count 3, and formatting writes the same text back.
            yield return From(SettingGroup, nameof(Timeout), None, AVD3UISettings.UnspecifiedType, new TimeoutSettings(10, 3),
                    (p, s) => new TimeoutSettings(int.Parse(s.Split(':')[0]), int.Parse(s.Split(':')[1])),
                    (p, o) => o is TimeoutSettings ts ? ts.Delay + ":" + ts.Count : "");
            yield return From(SettingGroup, nameof(LocalPort), None, AVD3UISettings.UnspecifiedType, 9002);
            yield return From(SettingGroup, nameof(ACreqErrorPath), None, AVD3UISettings.UnspecifiedType, "");
        }
    }

    public class BradaTorHttpApiSettings : SettingFacade
    {
        public static ISettingGroup SettingGroup { get; } = new SettingGroup("BradaTorHttpApi");
        public static ImmutableArray<ISettingProperty> SettingProperties { get; private set; }

        public BradaTorCredentialSettings Credentials => (BradaTorCredentialSettings)GetValue(nameof(Credentials))!;
        public string BaseUrl => (string)GetValue(nameof(BaseUrl))!;

        public BradaTorHttpApiSettings(ISettingStore store) : base(SettingGroup, store) { }

        public static IEnumerable<ISettingProperty> CreateProperties()
        {

            yield return From(SettingGroup, nameof(BaseUrl), None, AVD3UISettings.UnspecifiedType, "");
            // Uses the same first-colon split as the Avmf Authentication parser, but splits once
            // and reuses the parts.
            yield return From(SettingGroup, nameof(Credentials), None, AVD3UISettings.PasswordType, (BradaTorCredentialSettings)null!,
                    (p, s) =>
                    {
                        var parts = s.Split(':', 2);
                        return new BradaTorCredentialSettings(parts[0], parts[1]);
                    },
                    (p, o) =>
                    {
                        // Anything that is not a credential object, such as the null default, is
                        // written as an empty string.
                        return o is BradaTorCredentialSettings credentials ? credentials.Name + ":" + credentials.Password : "";
                    }
                );
        }
    }
    public class BradaTorMiscSettings : SettingFacade
    {
        public static ISettingGroup SettingGroup { get; } = new SettingGroup("BradaTorMisc");
        public static ImmutableArray<ISettingProperty> SettingProperties { get; private set; }

        /// <summary>
        /// Unlike the three properties below, this one is read through GetValue instead of
        /// GetRequiredValue.
        /// </summary>
        public bool UploadErrors => (bool)GetValue(nameof(UploadErrors))!;
        public string Ed2kLogPath => (string)GetRequiredValue(nameof(Ed2kLogPath))!;
        public bool PrintEd2kLink => (bool)GetRequiredValue(nameof(PrintEd2kLink))!;
        public bool _Hash => (bool)GetRequiredValue(nameof(_Hash))!;

        public BradaTorMiscSettings(ISettingStore store) : base(SettingGroup, store) { }

        public static IEnumerable<ISettingProperty> CreateProperties()
        {
            // Yield order here sets the order in which these properties appear in GetProperties.
            yield return From(SettingGroup, nameof(_Hash), None, AVD3UISettings.UnspecifiedType, false);
            yield return From(SettingGroup, nameof(UploadErrors), None, AVD3UISettings.UnspecifiedType, false);
            yield return From(SettingGroup, nameof(Ed2kLogPath), None, AVD3UISettings.UnspecifiedType, "");
            yield return From(SettingGroup, nameof(PrintEd2kLink), None, AVD3UISettings.UnspecifiedType, false);
        }
    }
}
